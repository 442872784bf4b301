/*
 * Identity of a shape and a settable Id of its parent.
 */
namespace TubeContracts.Inspection
{
   public interface IShapeData
   {
      int Id { get; }

      int ParentId { get; set; }
   }
}
