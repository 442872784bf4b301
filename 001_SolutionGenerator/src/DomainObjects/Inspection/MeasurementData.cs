/*
 * Holds one inspection measurement's settings, its reticles and its result. Properties marked with
 * BindingProperty become table columns that bind to WinForms controls. CameraResolution has no
 * column and is copied between objects through SynchronizeTableData instead. Tolerances default to
 * −1.0 mm and +1.0 mm.
 */
using System.Collections.Generic;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace DomainObjects.Inspection
{
   public class MeasurementData : IMeasurementData, IShapeData
   {
      public MeasurementData()
      {
         NegativeToleranceInMillimeter = -1.0;
         PositiveToleranceInMillimeter = 1.0;
      }

      public int ParentId { get; set; }

      [BindingProperty("key")]
      public int Id { get; set; }

      public MeasurementOrientation Orientation { get; set; }

      [BindingProperty("comboBoxOrientation")]
      public int OrientationInt
      {
         // The enum is exposed as an int so that it can bind to a combo box's SelectedIndex, which
         // makes the enum value the item position.
         get { return (int)Orientation; }
         set { Orientation = (MeasurementOrientation)value; }
      }

      public IList<IReticleData> Reticles { get; set; }

      [BindingProperty("textBoxDesiredValue")]
      public double DesiredValue { get; set; }

      [Synchronizable]
      public double CameraResolution { get; set; }

      [BindingProperty("textBoxNegativeTolerance")]
      public double NegativeToleranceInMillimeter { get; set; }

      [BindingProperty("textBoxPositiveTolerance")]
      public double PositiveToleranceInMillimeter { get; set; }

      public string DisplayResult { get; private set; }

      public bool Failed { get; private set; }

      public void SetResult(bool failed, string displayResult)
      {
         Failed = failed;
         DisplayResult = displayResult;
      }

      /// <summary>
      /// Shifts this Id down by one and moves every reticle's ParentId with it, so the reticles
      /// stay linked to their measurement. Reticles must be non-null, and each reticle must
      /// implement IShapeData.
      /// </summary>
      public void DecrementId()
      {
         Id--;
         foreach (var item in Reticles)
         {
            ((IShapeData)item).ParentId--;
         }
      }
   }
}
