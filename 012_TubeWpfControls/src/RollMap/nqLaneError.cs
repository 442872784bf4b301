/*
 * Plain data pair: a defect position and a storage index.
 */
namespace TubeWpfControls.RollMap
{
    public class nqLaneError
    {
        public double DefectPosition;
        public int StorageIndex;
    }
}
