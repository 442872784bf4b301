using System;
using System.Data;
using System.Windows.Forms;
using System.Collections.Generic;
using DomainObjects.Inspection;
using System.Reflection;
using System.Linq;
using TubeContracts.Inspection;

namespace DomainObjects.Inspection
{
   /// <summary>
   /// Keeps a DataSet of measurement rows and their reticle rows bound to a form, and rebuilds it
   /// from MeasurementData lists. BindToForm must run before any other member.
   /// </summary>
   public class MeasurementDataManager
   {
      public const string ReticleParentIdControlName = "foreignKey";
      public const string ReticleIdControlName = "labelReticleIndex";
      public const string ProcessingAreaWidthControlName = "textBoxProcessingAreaWidth";
      public const string ProcessingAreaHeightControlName = "textBoxProcessingAreaHeight";
      private BindingManagerBase measurementContext;
      private BindingManagerBase reticleContext;
      private DataSet dataSet;
      private WinFormsBinding binder;

      private List<PropertyInfo> bindingPropertiesMeasurementZones = new List<PropertyInfo>();
      private List<PropertyInfo> bindingPropertiesReticles = new List<PropertyInfo>();

      private Func<List<MeasurementData>> createDynamicData;

      public MeasurementDataManager(Func<List<MeasurementData>> createDynamicData)
      {
         this.createDynamicData = createDynamicData;
      }

      private DataTable TableMeasurement
      {
         // Tables are in the order BindToForm adds them: measurements at 0, reticles at 1.
         get { return dataSet.Tables[0]; }
      }

      private DataTable TableReticle
      {
         get { return dataSet.Tables[1]; }
      }

      public Action<int, int, int> OnProcessingAreaWidthChanged { get; set; }

      public Action<int, int, int> OnProcessingAreaHeightChanged { get; set; }

      public void BindToForm(Form form)
      {
         try
         {
            var dynamicData = createDynamicData();

            binder = new WinFormsBinding(form.Controls);
            dataSet = new DataSet();
            dataSet.Tables.Add(binder.CreateDataTable<MeasurementData>(dynamicData, ref bindingPropertiesMeasurementZones));
            // Reticle columns come from ReticleData while the items are typed IReticleData, so
            // each reticle must be a ReticleData for its values to be read.
            dataSet.Tables.Add(binder.CreateDataTable<IReticleData>(dynamicData.SelectMany(x => x.Reticles), ref bindingPropertiesReticles, typeof(ReticleData)));

            // Relates column 0 of both tables, so the first binding property of each type must be
            // the key. The relation's constraints need unique measurement keys and a matching
            // measurement for every reticle key.
            var dataRelation = new DataRelation("DataToReticles", TableMeasurement.Columns[0], TableReticle.Columns[0]);
            dataSet.Relations.Add(dataRelation);

            binder.Bind(dataSet);

            measurementContext = form.BindingContext[dataSet, TableMeasurement.TableName];
            // Bound through the relation, this context lists only the reticles of the current
            // measurement row.
            reticleContext = form.BindingContext[dataSet, $"{TableMeasurement.TableName}.{"DataToReticles"}"];

            TableMeasurement.ColumnChanged += TableMeasurement_ColumnChanged;
            TableReticle.ColumnChanged += TableReticle_ColumnChanged;
         }
         catch (Exception ex)
         {
            // Exceptions are written to the console and not rethrown.
            Console.WriteLine(ex);
         }
      }

      private void TableReticle_ColumnChanged(object sender, DataColumnChangeEventArgs e)
      {
         var columnName = e.Column.ColumnName;
         // The casts need the width, height and both id columns to hold int values.
         if (columnName == ProcessingAreaWidthControlName)
         {
            FireProcessingAreaAction(OnProcessingAreaWidthChanged, e, (int)e.Row[columnName]);
         }
         else if (columnName == ProcessingAreaHeightControlName)
         {
            FireProcessingAreaAction(OnProcessingAreaHeightChanged, e, (int)e.Row[columnName]);
         }
      }

      private void FireProcessingAreaAction(Action<int, int, int> action, DataColumnChangeEventArgs e, int value)
      {
         if (action != null)
         {
            // Parent id and reticle id come from the same row as the changed value.
            action.Invoke((int)e.Row[ReticleParentIdControlName], (int)e.Row[ReticleIdControlName], value);
         }
      }

      private void TableMeasurement_ColumnChanged(object sender, DataColumnChangeEventArgs e)
      {
      }

      public void AcceptChanges()
      {
         TableMeasurement.AcceptChanges();
         TableReticle.AcceptChanges();
      }

      public void BrowseToData(int measurementZoneId, int reticleId)
      {
         // The measurement position is set first because reticle positions count within the
         // current measurement's children.
         measurementContext.Position = measurementZoneId;
         reticleContext.Position = reticleId;
      }

      public List<MeasurementData> GetSynchronizedData()
      {
         // The public overload leaves out the first measurement row.
         return GetSynchronizedData(true);
      }

      private List<MeasurementData> GetSynchronizedData(bool ignoreFirst)
      {
         var dynamicData = createDynamicData();

         // Table values are read fresh, then their Synchronizable properties are overwritten from
         // a new createDynamicData result.
         var dataItems = binder.FillInstancePropertiesWithTableValues<MeasurementData>(new MeasurementData(), TableMeasurement);
         var reticles = binder.FillInstancePropertiesWithTableValues<ReticleData>(new ReticleData(), TableReticle);

         if (ignoreFirst && dataItems.Any())
            dataItems.RemoveAt(0);

         foreach (var md in dataItems)
         {
            // First throws if a row's Id has no match in the new dynamic data; the same holds for
            // each reticle below.
            var dd = dynamicData.Where(x => x.Id == md.Id).First();
            binder.SynchronizeTableData<MeasurementData>(dd, md);

            var rds = reticles.Where(x => x.ParentId == md.Id).ToList();
            md.Reticles = new List<IReticleData>();
            // Each dynamic reticle must implement IShapeData.
            var ddReticles = dd.Reticles.Where(x => ((IShapeData)x).ParentId == md.Id).ToList();
            foreach (var r in rds)
            {
               var ddr = ddReticles.Where(x => ((IShapeData)x).Id == r.Id).First();
               binder.SynchronizeTableData<IReticleData>(ddr, r);
               md.Reticles.Add(r as IReticleData);
            }
         }

         return dataItems;
      }

      public void HandleDataAdded(MeasurementData data)
      {
         // All rows are kept here, the first included.
         var measurementData = GetSynchronizedData(false);
         measurementData.Add(data);

         RebuildDataTable(measurementData);
      }

      public void HandleDataRemoving(int index)
      {
         var measurementData = GetSynchronizedData(false);
         // Items after the removed index are shifted down through DecrementId before the item at
         // that position is removed.
         measurementData.Where(x => x.Id > index).ToList().ForEach(x => { x.DecrementId(); });
         measurementData.RemoveAt(index);

         RebuildDataTable(measurementData);
      }

      private void RebuildDataTable(List<MeasurementData> measurementData)
      {
         // Reticles are cleared before measurements so no reticle row is left without its parent
         // key.
         binder.ClearTableData(TableReticle);
         binder.ClearTableData(TableMeasurement);

         measurementData.ForEach(x => {
            AddTableData(x);
         });
      }

      private void AddTableData(MeasurementData measurementData)
      {
         // The measurement row goes in before its reticles because the relation needs the parent
         // key to exist when a child row arrives.
         binder.AddTableData<MeasurementData>(new List<MeasurementData>() { measurementData }, TableMeasurement, bindingPropertiesMeasurementZones);
         binder.AddTableData<IReticleData>(measurementData.Reticles, TableReticle, bindingPropertiesReticles);
      }
   }
}
