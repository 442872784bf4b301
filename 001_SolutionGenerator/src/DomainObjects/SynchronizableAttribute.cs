/*
 * Marker attribute for properties that SynchronizeTableData copies from one object to another.
 */
using System;

namespace DomainObjects
{
   public class SynchronizableAttribute : Attribute
   {
      public SynchronizableAttribute() { }
   }
}
