/*
 * Interfaces for buffer tuples: in-use row and column counts, Lock and Unlock, and a variant
 * adding Gray and Green buffers.
 */
namespace Native
{
    public interface IExclusiveNativeBufferGrGTuple:IExclusiveNativeBufferTuple
    {
        ExclusiveNativeBuffer Gray { get; }
        ExclusiveNativeBuffer Green { get; }
    }

    public interface IExclusiveNativeBufferTuple
    {
        int RowsInUse { get; set; }
        int ColumnsInUse { get; set; }
        void Lock();
        void Unlock();
    }
}
