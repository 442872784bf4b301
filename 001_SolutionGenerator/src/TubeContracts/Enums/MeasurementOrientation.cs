/*
 * Measurement direction: horizontal (0) or vertical (1).
 */
namespace TubeContracts.Enums
{
   public enum MeasurementOrientation
   {
      Horizontal = 0,
      Vertical = 1
   }
}
