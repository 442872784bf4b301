/*
 * Holds one reticle's position and processing-area size. ParentId links the reticle to a
 * measurement's Id. The bound properties map to controls by name, while Location is copied through
 * SynchronizeTableData.
 */
using System.Drawing;
using TubeContracts.Inspection;

namespace DomainObjects.Inspection
{
   public class ReticleData: IReticleData, IShapeData
   {
      public ReticleData()
      {
      }

      [BindingProperty("foreignKey")]
      public int ParentId { get; set; }

      [BindingProperty("labelReticleIndex")]
      public int Id { get; set; }

      [Synchronizable]
      public Point Location { get; set; }

      [BindingProperty("textBoxProcessingAreaWidth")]
      public int ProcessingAreaWidth { get; set; }

      [BindingProperty("textBoxProcessingAreaHeight")]
      public int ProcessingAreaHeight { get; set; }
   }
}
