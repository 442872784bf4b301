/*
 * Tags a property with the control and column name that WinFormsBinding maps it by.
 */
using System;

namespace DomainObjects
{
   public class BindingPropertyAttribute: Attribute
   {
      public string ControlName { get; private set; }

      public BindingPropertyAttribute(string controlName)
      {
         ControlName = controlName;
      }
   }
}
