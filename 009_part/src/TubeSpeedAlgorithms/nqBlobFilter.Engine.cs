/*
 * Wraps an unmanaged BlobsFiltering engine: the constructor allocates it through
 * BlobsFiltering.Create and keeps the pointer in filter, and the finalizer hands cleanup to
 * Dispose(false). The static Alias bindings forward each call and each setting read or write
 * straight to that engine. Apply, through AliasBlobFilter, must run before the bounds, dimension
 * and write calls can find blobs, which are numbered 1..BlobCount. The writers build a blob record
 * in the engine's layout, either in caller memory or in a temporary unmanaged buffer that goes to
 * a file handle, taking live pixels from a locked ring snapshot or a plain buffer.
 */
using System;
using System.Runtime.InteropServices;
using Native;
using TubeInterop;

namespace TubeSpeedAlgorithms
{
    // The other half of nqBlobFilter: constructor, ring buffer writer and the bindings to the engine (BlobsFiltering).
    public unsafe partial class nqBlobFilter
    {
        /// <summary>
        /// Filter for defect maps of up to aMaxImageWidth x aMaxImageHeight pixels of aBytesPerPixel bytes (a pixel is hot when one of its bytes is not 0).
        /// </summary>
        public nqBlobFilter(int aMaxImageWidth, int aMaxImageHeight, int aBytesPerPixel)
        {
            // The engine starts permissive: minimum size 1, maximum size the whole image, density
            // up to 100%, zero exclusion and splash sizes, and the area sub-filter off. Until
            // settings are written, every interior blob is kept and none are joined.
            filter = BlobsFiltering.Create(aMaxImageWidth, aMaxImageHeight, aBytesPerPixel);
            mBlobFilterEnabled = true;
        }

        ~nqBlobFilter()
        {
            Dispose(false);
        }

        ///<summary>
        ///Writes a blob with the live pixels of a circular snapshot to a memory stream:
        ///defect map row y, column x lies on snapshot row y + regY, column x + regX.
        ///Returns the number of bytes written; throws if none were written.
        ///</summary>
        public int WriteSingleDefectToMemoryStreamFromRingBuffer(IntPtr memoryStream, ExclusiveNativeSnapshootBuffer srcLive, int regX, int regY, UInt16 defectFlags, int blobNumber, Int32 maxLivePixelsToStore, ExclusiveNativeBuffer featureMap)
        {
            // Both buffers stay locked for the whole WriteBlob call, so snapshot rows and feature
            // map cannot change while the record is built; they are released in reverse order of
            // locking.
            srcLive.Lock();
            if (featureMap != null)
                featureMap.Lock();
            // WriteBlob reads map row y from snapshot row (y + regY + TopLine) & CircularRowsMask,
            // which wraps inside the ring when the mask is one less than a power of two: with
            // TopLine 1000, mask 1023 and regY 5, row 30 comes from 1035 & 1023 = 11. A null
            // feature map makes WriteBlob reuse the flags Apply stored.
            int result = filter->WriteBlob((byte*)memoryStream, (byte*)srcLive.MemoryPtr, srcLive.Stride, srcLive.TopLine, (int)srcLive.CircularRowsMask, regX, regY, defectFlags, blobNumber, maxLivePixelsToStore,
                                           featureMap == null ? null : (byte*)featureMap.MemoryPtr);
            if (featureMap != null)
                featureMap.Unlock();
            srcLive.Unlock();
            // A known blob always gets at least its 22-byte header, so WriteBlob returns 0 only
            // for a number outside 1..BlobCount.
            if (result <= 0)
                throw new System.Exception(string.Format("Blob with number {0} has no written bytes!", blobNumber));
            return result;
        }

        #region Engine bindings
        static void deleteBlobFilter(BlobsFiltering* f) => BlobsFiltering.Delete(f);
        /// <summary>
        /// Apply relabels and filters the map in place, clearing pixels of dropped blobs, and
        /// returns the new count; blob numbers used by every later call come from the latest Apply.
        /// </summary>
        static int AliasBlobFilter(BlobsFiltering* f, int cols, int rows, int stride, void* src, void* featureMap) => f->Apply(cols, rows, stride, (byte*)src, (byte*)featureMap);
        /// <summary>
        /// Lowers MinBlobWidth and MinBlobHeight to at most one less than the given size and caps
        /// MinAreaHotPixels by the density target over that area.
        /// </summary>
        static void AliasCheckDimensions(BlobsFiltering* f, int width, int height) => f->CheckDimensions(width, height);
        static int AliasGetBlobCount(BlobsFiltering* f) => f->BlobCount;

        static bool AliasGetBlobsBounds(BlobsFiltering* f, int blob, int* left, int* top, int* right, int* bottom)
        {
            // For an unknown blob GetBounds yields a default Blob, so all four outputs become 0
            // and false is returned.
            bool found = f->GetBounds(blob, out BlobsFiltering.Blob b);
            *left = b.Left; *top = b.Top; *right = b.Right; *bottom = b.Bottom;
            return found;
        }

        static bool AliasGetBlobsDimension(BlobsFiltering* f, int blob, int* width, int* height)
        {
            bool found = f->GetBounds(blob, out BlobsFiltering.Blob b);
            *width = found ? b.Right - b.Left + 1 : 0; *height = found ? b.Bottom - b.Top + 1 : 0;
            return found;
        }

        /// <summary>
        /// TopLine 0, a mask of -1 (all bits set) and zero registration make each live row equal
        /// its map row, so the live buffer is read as a plain image without wrapping.
        /// </summary>
        static int AliasWriteSingleBlobToMemoryStreamFromExclBuffer(BlobsFiltering* f, void* memory, void* live, int stride, ushort flags, int blob, int maxLive, void* featureMap)
            => f->WriteBlob((byte*)memory, (byte*)live, stride, 0, -1, 0, 0, flags, blob, maxLive, (byte*)featureMap);

        static int AliasWriteSingleBlobToFileStream(BlobsFiltering* f, int fileHandle, void* live, int stride, ushort flags, int blob, int maxLive, void* featureMap)
        {
            // Sized by MaxRecordSize, the largest record the blob can need, but never 0 bytes,
            // since an unknown blob gives 0; such a blob then writes nothing and the method
            // returns 0.
            IntPtr record = Marshal.AllocHGlobal((IntPtr)Math.Max(1, f->MaxRecordSize(blob)));
            try
            {
                int size = AliasWriteSingleBlobToMemoryStreamFromExclBuffer(f, (void*)record, live, stride, flags, blob, maxLive, featureMap);
                uint written;
                // Returns the byte count WriteFile reports, or 0 when the blob is unknown or the
                // write fails; the finally block frees the record buffer in every case.
                return size > 0 && Kernel32.WriteFile(fileHandle, record, (uint)size, out written, IntPtr.Zero) ? (int)written : 0;
            }
            finally
            {
                Marshal.FreeHGlobal(record);
            }
        }

        /// <summary>
        /// The remaining bindings read or write single engine settings; writes are not
        /// range-checked here and take effect on the next Apply.
        /// </summary>
        static int AliasReadMaxImageWidth(BlobsFiltering* f) => f->MaxImageWidth;
        static int AliasReadMaxImageHeight(BlobsFiltering* f) => f->MaxImageHeight;
        static bool AliasReadCoupledSizeFiltering(BlobsFiltering* f) => f->CoupledSizeFiltering;
        static void AliasWriteCoupledSizeFiltering(BlobsFiltering* f, bool v) => f->CoupledSizeFiltering = v;
        static int AliasReadMinBlobWidth(BlobsFiltering* f) => f->MinBlobWidth;
        static void AliasWriteMinBlobWidth(BlobsFiltering* f, int v) => f->MinBlobWidth = v;
        static int AliasReadMinBlobHeight(BlobsFiltering* f) => f->MinBlobHeight;
        static void AliasWriteMinBlobHeight(BlobsFiltering* f, int v) => f->MinBlobHeight = v;
        static int AliasReadMinBlobExclusionWidth(BlobsFiltering* f) => f->MinBlobExclusionWidth;
        static void AliasWriteMinBlobExclusionWidth(BlobsFiltering* f, int v) => f->MinBlobExclusionWidth = v;
        static int AliaseReadMinBlobExclusionHeight(BlobsFiltering* f) => f->MinBlobExclusionHeight;
        static void AliasWriteMinBlobExclusionHeight(BlobsFiltering* f, int v) => f->MinBlobExclusionHeight = v;
        static int AliasReadMinBlobSplashWidth(BlobsFiltering* f) => f->MinBlobSplashWidth;
        static void AliasWriteMinBlobSplashWidth(BlobsFiltering* f, int v) => f->MinBlobSplashWidth = v;
        static int AliasReadMinBlobSplashHeight(BlobsFiltering* f) => f->MinBlobSplashHeight;
        static void AliasWriteMinBlobSplashHeight(BlobsFiltering* f, int v) => f->MinBlobSplashHeight = v;
        static int AliasReadMaxBlobWidth(BlobsFiltering* f) => f->MaxBlobWidth;
        static void AliasWriteMaxBlobWidth(BlobsFiltering* f, int v) => f->MaxBlobWidth = v;
        static int AliasReadMaxBlobHeight(BlobsFiltering* f) => f->MaxBlobHeight;
        static void AliasWriteMaxBlobHeight(BlobsFiltering* f, int v) => f->MaxBlobHeight = v;
        static bool AliasReadAreaSubFilterEnabled(BlobsFiltering* f) => f->AreaSubFilterEnabled;
        static void AliasWriteAreaSubFilterEnabled(BlobsFiltering* f, bool v) => f->AreaSubFilterEnabled = v;
        static int AliasReadMinAreaWidth(BlobsFiltering* f) => f->MinAreaWidth;
        static void AliasWriteMinAreaWidth(BlobsFiltering* f, int v) => f->MinAreaWidth = v;
        static int AliasReadMinAreaHeight(BlobsFiltering* f) => f->MinAreaHeight;
        static void AliasWriteMinAreaHeight(BlobsFiltering* f, int v) => f->MinAreaHeight = v;
        static int AliasReadMinAreaHotPixels(BlobsFiltering* f) => f->MinAreaHotPixels;
        static void AliasWriteMinAreaHotPixels(BlobsFiltering* f, int v) => f->MinAreaHotPixels = v;
        static int AliasReadMinAreaDensityInPercent(BlobsFiltering* f) => f->MinAreaDensityInPercent;
        static void AliasWriteMinAreaDensityInPercent(BlobsFiltering* f, int v) => f->MinAreaDensityInPercent = v;
        static int AliasReadMaxAreaHotPixels(BlobsFiltering* f) => f->MaxAreaHotPixels;
        static void AliasWriteMaxAreaHotPixels(BlobsFiltering* f, int v) => f->MaxAreaHotPixels = v;
        static int AliasReadMaxAreaDensityInPercent(BlobsFiltering* f) => f->MaxAreaDensityInPercent;
        static void AliasWriteMaxAreaDensityInPercent(BlobsFiltering* f, int v) => f->MaxAreaDensityInPercent = v;
        #endregion
    }
}
