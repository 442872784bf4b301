/*
 * Read side of one dimension measurement: orientation, reticles, target value with tolerances, and
 * the result written back through SetResult.
 */
using System.Collections.Generic;
using TubeContracts.Enums;

namespace TubeContracts.Inspection
{
   public interface IMeasurementData
   {
      MeasurementOrientation Orientation { get; }

      IList<IReticleData> Reticles { get; }

      double DesiredValue { get; }

      double NegativeToleranceInMillimeter { get; }

      double PositiveToleranceInMillimeter { get; }

      string DisplayResult { get; }

      bool Failed { get; }

      void SetResult(bool failed, string displayResult);
   }
}
