/*
 * Position and processing-area size of one reticle, in integer coordinates.
 */
using System.Drawing;

namespace TubeContracts.Inspection
{
   public interface IReticleData
   {
      Point Location { get; }

      int ProcessingAreaWidth { get; }

      int ProcessingAreaHeight { get; }
   }
}
