/*
 * Moves data between domain objects, DataTables and WinForms controls by reflection.
 * CreateDataTable makes one column per BindingProperty property, named by that attribute, and
 * fills it through AddTableData. Bind ties each column to the control whose name ends with the
 * column name. FillInstancePropertiesWithTableValues reads rows back into new objects by the same
 * names. RemoveFromTable and IndexingRows edit the key held in column 0. SynchronizeTableData
 * copies Synchronizable properties, which have no column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace DomainObjects
{
   public class WinFormsBinding
   {
      private Control.ControlCollection controls;

      public WinFormsBinding(Control.ControlCollection controls)
      {
         this.controls = controls;
      }

      public Control.ControlCollection Controls
      {
         get { return controls; }
      }

      public void Bind(DataSet dataSet)
      {
         // The first table binds by its own name. Table i (i ≥ 1) binds through table 0 and
         // Relations[i − 1], so with three tables the third one uses Relations[1].
         int level = -1;

         foreach (var item in dataSet.Tables)
         {
            var primaryDataTable = item as DataTable;
            var columnEnumerator = primaryDataTable.Columns.GetEnumerator();

            while (columnEnumerator.MoveNext())
            {
               var postFixName = columnEnumerator.Current.ToString();
               var control = FindControl(controls, postFixName);

               if (control != null)
               {
                  string bindingName = level < 0
                     ? $"{primaryDataTable.TableName}.{postFixName}"
                     : $"{dataSet.Tables[0].TableName}.{dataSet.Relations[level].RelationName}.{postFixName}";

                  // Clearing first makes a repeated Bind replace the control's bindings instead of
                  // adding to them.
                  control.DataBindings.Clear();
                  control.DataBindings.Add(new Binding(GetBindingProperty(control), dataSet, bindingName, true));
               }
            }

            level++;
         }
      }

      public void SynchronizeTableData<T>(T source, T target) 
      {
         // Properties are taken from source's runtime type and written with the same PropertyInfo,
         // so target must be an instance of the type that declares them.
         var sourceProperties = source.GetType().GetProperties()
            .Where(x => x.GetCustomAttribute(typeof(SynchronizableAttribute)) != null)
            .ToList();
         foreach (var property in sourceProperties)
         {
            // The name lookup finds this same property again, so this reads source's value of that
            // property.
            var propertyValue = sourceProperties.Where(s => s.Name == property.Name).First().GetValue(source);
            property.SetValue(target, propertyValue);
         }
      }

      public List<T> FillInstancePropertiesWithTableValues<T>(T instance, DataTable dataTable)
      {
         var measurementDataCollection = new List<T>();
         // Empty type and argument arrays select the parameterless constructor.
         var parameterTypes = new List<Type>().ToArray();
         var constructorArguments = new List<object>().ToArray();

         foreach (var row in dataTable.Rows)
         {
            var dataRow = row as DataRow;

            // instance only supplies the runtime type. Each row gets a fresh object.
            var newInstance = instance.GetType().GetConstructor(parameterTypes).Invoke(constructorArguments);

            foreach (var column in dataTable.Columns)
            {
               var dataColumn = column as DataColumn;

               // The matching property is the one whose BindingProperty name equals the column
               // name. For example, column textBoxDesiredValue fills DesiredValue. Columns with no
               // such property are skipped.
               var myPropertyInfo = newInstance.GetType().GetProperties().Where(x =>
                     x.GetCustomAttribute(typeof(BindingPropertyAttribute)) is BindingPropertyAttribute &&
                     (x.GetCustomAttribute(typeof(BindingPropertyAttribute)) as BindingPropertyAttribute).ControlName == dataColumn.ColumnName)
                  .FirstOrDefault();

               if (myPropertyInfo != null)
               {
                  // The cell value is assigned as it is, so its type must fit the property.
                  myPropertyInfo.SetValue(newInstance, dataRow[dataColumn.ColumnName]);
               }
            }
            measurementDataCollection.Add((T)newInstance);
         }
         return measurementDataCollection;
      }

      private string GetBindingProperty(Control control)
      {
         var hierarchy = new List<Type>();
         // Collects the control's type and its base types up to, but not including, Control, most
         // derived first. A CheckBox subclass therefore still resolves to Checked.
         for (Type type = control.GetType(); type != null && type != typeof(Control); type = type.BaseType)
         {
            hierarchy.Add(type);
         }

         foreach (var item in hierarchy)
         {
            if (item == typeof(RadioButton)) return "Checked";
            if (item == typeof(CheckBox)) return "Checked";
            if (item == typeof(TrackBar)) return "Value";
            if (item == typeof(HScrollBar)) return "Value";
            if (item == typeof(VScrollBar)) return "Value";
            if (item == typeof(ComboBox) || item.BaseType == typeof(ComboBox)) return "SelectedIndex";
         }

         // TextBox and any control type not listed above bind Text.
         return "Text";
      }

      public DataTable CreateDataTable<T>(IEnumerable<T> list, ref List<PropertyInfo> bindingProperties, Type alternativeType = null)
      {
         var type = alternativeType;
         // alternativeType lets the caller name the real type when T is an interface or base type.
         if (type == null) type = typeof(T);

         PropertyInfo[] properties = type.GetProperties();
         DataTable dataTable = new DataTable(type.Name);

         foreach (PropertyInfo info in properties)
         {
            var bindingAttribute = info.GetCustomAttribute(typeof(BindingPropertyAttribute))
                                   as BindingPropertyAttribute;

            if (bindingAttribute != null)
            {
               // The list is appended to, not reset. Its order must match the column order,
               // because AddTableData writes values by position.
               bindingProperties.Add(info);
               // DataColumn does not take Nullable<T>, so an int? property becomes an int column.
               dataTable.Columns.Add(new DataColumn(bindingAttribute.ControlName,
                  Nullable.GetUnderlyingType(info.PropertyType) ?? info.PropertyType));
            }
         }

         AddTableData(list, dataTable, bindingProperties);

         return dataTable;
      }

      public void RemoveFromTable(DataTable dataTable, int key)
      {
         var rows = new List<DataRow>();
         // Matching rows are gathered first and removed afterwards, because removing rows while
         // enumerating Rows would break the enumeration.
         foreach (var item in dataTable.Rows)
         {
            var row = item as DataRow;
            // Column 0 must hold an int. Every row equal to key is removed, so several rows
            // sharing that value go together.
            if ((int)row[0] == key)
            {
               rows.Add(row);
            }
         }

         foreach (var row in rows)
         {
            dataTable.Rows.Remove(row);
         }
      }

      /// <summary>
      /// Renumbers column 0 to close gaps, assuming keys ascend from 1. Keys 1, 2, 4, 5 trace as
      /// follows: 4 exceeds 3, so offset becomes 1, giving 1, 2, 3, 4. A first key of 3 sets offset
      /// to 2 and becomes 1.
      /// </summary>
      public void IndexingRows(DataTable dataTable)
      {
         uint offset = 0;
         uint currentKey = 0;

         for (int row = 0; row < dataTable.Rows.Count; row++)
         {
            var key = (uint)(int)dataTable.Rows[row][0];

            if (key == currentKey + 1)
            {
               currentKey++;
            }
            else if (key > currentKey + 1)
            {
               offset += key - currentKey - 1;
               currentKey = key;
            }

            // A key equal to currentKey leaves both counters unchanged, so duplicates such as 3, 3
            // both get the same new number.
            dataTable.Rows[row][0] = key - offset;
         }
      }

      public void AddTableData<T>(IEnumerable<T> list, DataTable dataTable, List<PropertyInfo> bindingProperties)
      {
         foreach (T entity in list)
         {
            // Values follow bindingProperties order, which must match the table's column order.
            var columnData = bindingProperties.Select(b => b.GetValue(entity)).ToArray();
            dataTable.Rows.Add(columnData);
         }
      }

      public void ClearTableData(DataTable dataTable)
      {
         dataTable.Rows.Clear();
      }

      private Control FindControl(Control.ControlCollection controls, string namePostFix)
      {
         var enumarator = controls.GetEnumerator();
         while (enumarator.MoveNext())
         {
            var control = enumarator.Current as Control;
            if (control != null)
            {
               // The first control in depth-first collection order whose name ends with the suffix
               // wins, even when the name only ends with the column name.
               if (control.Name.EndsWith(namePostFix))
               {
                  return control;
               }
               else
               {
                  if (control.Controls.Count > 0)
                  {
                     var result = FindControl(control.Controls, namePostFix);
                     if (result != null) 
                        return result;
                  }
               }
            }
         }

         return null;
      }
   }
}
