/*
 * Keeps 32-bit pixel images in unmanaged memory behind a spin lock, either allocated here
 * (aligned, with zeroed margin rows) or wrapped from a mapped section or from the rows of another
 * buffer without copying. Every row access goes through LinePtr, which adds TopLine and masks the
 * line with the ring mask, so rings wrap and other buffers can reach their margin rows. The copy,
 * clear, blob-drawing and bitmap methods each take Lock first and release it with Unlock, so they
 * must not be called while the same instance is already locked. Only the MemoryPtr-based WPF
 * writers expect the caller to hold the lock. Only allocated memory is freed on Dispose or
 * finalization.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace Native
{
    /// <summary>
    /// Unmanaged, aligned buffer of 32 bit pixels (Width Int32 per row, Stride = Width * 4 bytes) with exclusive access.
    /// Lock() is not re-entrant. A circular (ring) buffer has a power of two rows; its lines are addressed modulo Height.
    /// Margin rows before line 0 and after the last line allow reference images with extra lines at negative line numbers.
    /// </summary>
    public class ExclusiveNativeBuffer : IDisposable
    {
        #region Fields
        const int cMarginRows = 128;
        /// <summary>
        /// The base address is rounded up to a multiple of 64 bytes; the allocation carries 64
        /// extra bytes to cover that rounding.
        /// </summary>
        const int cAlignment = 64;

        /// <summary>
        /// Pointer returned by AllocHGlobal and later freed; mapped and view buffers set it to the
        /// same address as the aligned pointer.
        /// </summary>
        protected internal IntPtr mNativeResource;
        protected internal IntPtr mNativeAlignedResource;
        protected internal bool mIsMapped;
        protected internal bool mIsCircular;
        protected internal int mTopLine;
        protected internal int mHeight;
        protected internal int mBaseBufferHeight;
        protected internal int mBytesPerPixel;
        protected internal ulong mCircularRowsMask;
        /// <summary>
        /// Byte-offset counterpart of the rows mask: Height * Stride - 1 for rings, all ones
        /// otherwise; views copy it from their base buffer.
        /// </summary>
        protected internal ulong mCircularOffsetMask;
        /// <summary>
        /// 1 while some caller holds the lock, 0 otherwise; changed only through Interlocked calls.
        /// </summary>
        protected internal long mProtector;

        /// <summary>
        /// True only for the allocating constructor; it decides whether Dispose frees memory and
        /// whether Clear and CloneData touch margin rows.
        /// </summary>
        readonly bool mOwnsMemory;
        readonly int mNumber;
        readonly int mWidth;
        readonly int mStride;
        #endregion

        #region Properties
        public int Number { get { return mNumber; } }
        public int Width { get { return mWidth; } }
        public int Height { get { return mHeight; } }
        public int Stride { get { return mStride; } }
        public int TopLine { get { return mTopLine; } }
        public bool IsCircular { get { return mIsCircular; } }
        public ulong CircularRowsMask { get { return mCircularRowsMask; } }
        /// <summary>
        /// Width of the valid content, set by FromBitmap, CloneData and the view constructor;
        /// ToBitmap uses it unless the whole bitmap is asked for.
        /// </summary>
        public int ColumnsInUse { get; set; }
        public int RowsInUse { get; set; }
        public bool IsLocked { get { return Interlocked.Read(ref mProtector) == 1; } }

        /// <summary>Line 0 of the buffer (for rings and snapshots the start of the ring); only while locked</summary>
        public IntPtr MemoryPtr
        {
            get
            {
                // Only checks that the buffer is locked, not that the caller is the one holding
                // the lock.
                if (!IsLocked)
                {
                    throw new Exception("Access to unlocked ressource is prohibited.");
                }
                return mNativeAlignedResource;
            }
        }

        public virtual IntPtr RealMemoryPtr
        {
            get { return MemoryPtr + mTopLine * Stride; }
        }
        #endregion

        #region Constructors
        public ExclusiveNativeBuffer(int aNumber, int aWidth, int aHeight, bool aCircular)
        {
            // h & (h - 1) clears the lowest set bit and is zero only for powers of two: 8 & 7 = 0,
            // but 6 & 5 = 4 is rejected.
            if (aCircular && (aHeight <= 0 || (aHeight & (aHeight - 1)) != 0))
            {
                throw new ArgumentException("The height of a circular buffer must be a power of two.", "aHeight");
            }
            mNumber = aNumber;
            mWidth = aWidth;
            mStride = aWidth * 4;
            mBytesPerPixel = 4;
            mHeight = mBaseBufferHeight = aHeight;
            mIsCircular = aCircular;
            mCircularRowsMask = aCircular ? (ulong)(aHeight - 1) : ulong.MaxValue;
            mCircularOffsetMask = aCircular ? (ulong)aHeight * (ulong)mStride - 1 : ulong.MaxValue;
            // Height plus both margins plus alignment slack, margins included even for rings;
            // width 1000 and height 512 give (512 + 256) * 4000 + 64 = 3,072,064 bytes.
            mNativeResource = Marshal.AllocHGlobal(new IntPtr((long)(aHeight + 2 * cMarginRows) * mStride + cAlignment));
            // Adding 63 and clearing the low six bits rounds up to the next multiple of 64, e.g.
            // 0x1005 becomes 0x1040.
            long aligned = (mNativeResource.ToInt64() + cAlignment - 1) & ~(long)(cAlignment - 1);
            mNativeAlignedResource = new IntPtr(aligned + (long)cMarginRows * mStride);
            mOwnsMemory = true;
            // Zeroes the data and margin rows, because memory from AllocHGlobal is not
            // initialised.
            Clear();
        }

        /// <summary>Buffer on memory owned by someone else (a mapped memory section)</summary>
        public ExclusiveNativeBuffer(int number, long mapPtr, string mapID, int width, int height, int stride, int topline, ulong circularOffsetMask, ulong circularRowsMask, int columnsInUse, int rowsInUse, int bytesPerPixel, bool circular = false)
        {
            mNumber = number;
            mNativeResource = mNativeAlignedResource = new IntPtr(mapPtr);
            mWidth = width;
            mHeight = mBaseBufferHeight = height;
            mStride = stride;
            mTopLine = topline;
            mCircularOffsetMask = circularOffsetMask;
            mCircularRowsMask = circularRowsMask;
            ColumnsInUse = columnsInUse;
            RowsInUse = rowsInUse;
            mBytesPerPixel = bytesPerPixel;
            mIsCircular = circular;
        }

        /// <summary>View on the rows of a base buffer, offset and size in bytes</summary>
        protected internal ExclusiveNativeBuffer(int number, ExclusiveNativeBuffer baseBuffer, int baseBufferOffset, int size, bool circular = false)
            : this(number, baseBuffer, baseBufferOffset / baseBuffer.Stride, baseBuffer.Width, size / baseBuffer.Stride, circular)
        {
        }

        /// <summary>View of height rows starting at line topline of a (ring) base buffer</summary>
        protected internal ExclusiveNativeBuffer(int number, ExclusiveNativeBuffer baseBuffer, int topline, int width, int height, bool circular = false)
        {
            mNumber = number;
            // Shares the base buffer's memory and owns nothing; the view has its own lock field,
            // so locking the view does not lock the base buffer.
            mNativeResource = mNativeAlignedResource = baseBuffer.mNativeAlignedResource;
            mWidth = width;
            mStride = baseBuffer.mStride;
            mBytesPerPixel = baseBuffer.mBytesPerPixel;
            mCircularRowsMask = baseBuffer.mCircularRowsMask;
            mCircularOffsetMask = baseBuffer.mCircularOffsetMask;
            mBaseBufferHeight = baseBuffer.mBaseBufferHeight;
            // Wraps the start line into the ring (ring of 1024: topline 1030 becomes 6); for
            // non-rings the mask keeps it as is.
            mTopLine = (int)(topline & (long)mCircularRowsMask);
            mHeight = height;
            mIsCircular = circular;
            ColumnsInUse = baseBuffer.ColumnsInUse;
            RowsInUse = height;
        }
        #endregion

        #region Memory Methods
        public void Lock()
        {
            SpinWait spin = new SpinWait();
            // Spins until the flag is swapped from 0 to 1; a holder that calls Lock again spins
            // without end, because the lock is not re-entrant.
            while (Interlocked.CompareExchange(ref mProtector, 1, 0) != 0)
            {
                spin.SpinOnce();
            }
        }

        public void Unlock()
        {
            // Releases unconditionally, whoever took the lock.
            Interlocked.Exchange(ref mProtector, 0);
        }

        /// <summary>Address of a line relative to TopLine (wrapped in rings)</summary>
        unsafe byte* LinePtr(long aLine)
        {
            return (byte*)mNativeAlignedResource.ToPointer() + ((aLine + mTopLine) & (long)mCircularRowsMask) * mStride;
        }

        bool HasLine(long aLine)
        {
            // Every line exists in a ring because LinePtr wraps it; other buffers allow only data
            // and margin rows.
            return mIsCircular || (aLine >= -cMarginRows && aLine < mHeight + cMarginRows);
        }

        public ExclusiveNativeSnapshootBuffer CreateCircularSnapShot(int aTopLine, int aRows)
        {
            // The snapshot shares this buffer's memory; its top line is wrapped by the ring mask.
            return new ExclusiveNativeSnapshootBuffer(mNumber, this, aTopLine, mWidth, aRows, mIsCircular);
        }

        public int GetCircularLinesDiff(int aProducer, int aConsumer)
        {
            // Lines the producer is ahead, modulo the ring: with 1024 rows, producer 2 and
            // consumer 1022 give (2 - 1022) & 1023 = 4; for non-rings the mask is -1 and the plain
            // difference is returned.
            return (aProducer - aConsumer) & (int)mCircularRowsMask;
        }

        /// <summary>Copies the data of all lines (margin rows included) and the used size</summary>
        public static unsafe void CloneData(ExclusiveNativeBuffer aSource, ExclusiveNativeBuffer aDestination)
        {
            aSource.Lock();
            aDestination.Lock();
            // Margin rows are copied only when both buffers are owned non-rings, since only those
            // have margins allocated.
            int margin = (aSource.mIsCircular || aDestination.mIsCircular || !aSource.mOwnsMemory || !aDestination.mOwnsMemory) ? 0 : cMarginRows;
            // The loop runs from -margin up to the smaller height plus margin, copying the smaller
            // stride of bytes per line.
            int rows = Math.Min(aSource.Height, aDestination.Height) + margin;
            ulong bytes = (ulong)Math.Min(aSource.Stride, aDestination.Stride);
            for (int line = -margin; line < rows; line++)
            {
                TubeInterop.MSVCRT.MemCpy(aDestination.LinePtr(line), aSource.LinePtr(line), bytes);
            }
            aDestination.ColumnsInUse = aSource.ColumnsInUse;
            aDestination.RowsInUse = aSource.RowsInUse;
            aSource.Unlock();
            aDestination.Unlock();
        }

        public void CopyContent(ExclusiveNativeBuffer aSource)
        {
            CloneData(aSource, this);
        }

        /// <summary>Copies aLines lines of aSource from aSourceTop to aDestinationTop; aSourceLeft is the byte shift of the source columns</summary>
        public unsafe void CopyLines(ExclusiveNativeBuffer aSource, int aSourceLeft, int aSourceTop, int aDestinationTop, int aLines)
        {
            if (aSource != this)
            {
                aSource.Lock();
            }
            Lock();
            // A positive aSourceLeft skips source bytes, a negative one shifts the destination: -8
            // writes from destination byte 8 with up to Stride - 8 bytes.
            int srcLeft = Math.Max(aSourceLeft, 0);
            int dstLeft = Math.Max(-aSourceLeft, 0);
            int bytes = Math.Min(Stride - dstLeft, aSource.Stride - srcLeft);
            for (int line = 0; line < aLines && bytes > 0; line++)
            {
                // Lines outside either buffer are skipped without an error.
                if (HasLine(aDestinationTop + line) && aSource.HasLine(aSourceTop + line))
                {
                    TubeInterop.MSVCRT.MemCpy(LinePtr(aDestinationTop + line) + dstLeft, aSource.LinePtr(aSourceTop + line) + srcLeft, (ulong)bytes);
                }
            }
            Unlock();
            if (aSource != this)
            {
                aSource.Unlock();
            }
        }

        unsafe void ZeroLines(long aFromLine, long aToLinePlus1)
        {
            for (long line = aFromLine; line < aToLinePlus1; line++)
            {
                // Clears 8 bytes at a time, then the tail: Stride 4004 gives 500 words (4000
                // bytes) and then bytes 4000 to 4003.
                long* p = (long*)LinePtr(line);
                for (int i = 0; i < mStride / 8; i++)
                {
                    p[i] = 0;
                }
                for (int i = mStride & ~7; i < mStride; i++)
                {
                    ((byte*)p)[i] = 0;
                }
            }
        }

        /// <summary>Sets all lines (margin rows included) to zero</summary>
        public void Clear()
        {
            Lock();
            // Owned non-rings also clear their margin rows; rings and borrowed memory clear only
            // Height lines.
            int margin = (mOwnsMemory && !mIsCircular) ? cMarginRows : 0;
            ZeroLines(-margin, mHeight + margin);
            Unlock();
        }

        public void ClearUsedLines()
        {
            Lock();
            // RowsInUse is clamped to Height so a larger used count cannot write past the data
            // lines.
            ZeroLines(0, Math.Min(RowsInUse, mHeight));
            Unlock();
        }

        /// <summary>Copies Height lines from unmanaged memory (a camera frame) into the buffer</summary>
        public unsafe void FromIntPtr(IntPtr aSource)
        {
            Lock();
            for (int line = 0; line < mHeight; line++)
            {
                // The source is read as contiguous lines of this buffer's stride; writes go
                // through LinePtr, so TopLine and the ring wrap apply.
                TubeInterop.MSVCRT.MemCpy(LinePtr(line), (byte*)aSource.ToPointer() + (long)line * mStride, (ulong)mStride);
            }
            Unlock();
        }

        /// <summary>Copies the Height lines of the buffer to unmanaged memory</summary>
        public unsafe void ToIntPtr(IntPtr aDestination)
        {
            Lock();
            for (int line = 0; line < mHeight; line++)
            {
                TubeInterop.MSVCRT.MemCpy((byte*)aDestination.ToPointer() + (long)line * mStride, LinePtr(line), (ulong)mStride);
            }
            Unlock();
        }

        public unsafe void RandomInt32Fill(int aMin, int aMax)
        {
            // A new Random per call; Random.Next excludes aMax from the values.
            Random random = new Random();
            Lock();
            for (int line = 0; line < mHeight; line++)
            {
                int* p = (int*)LinePtr(line);
                for (int x = 0; x < mWidth; x++)
                {
                    p[x] = random.Next(aMin, aMax);
                }
            }
            Unlock();
        }

        /// <summary>
        /// Draws a blob's visual data stream as BGR pixels at (aLeft, aTop).
        /// Stream: aRleBlocks blocks of two UInt16 (pixels to skip, live pixels following) that run through the
        /// aWidth x aHeight box row by row, then 3 bytes (B, G, R) per live pixel in the same order.
        /// The stream is written in registered coordinates, aRegX / aRegY are not applied again.
        /// </summary>
        public unsafe void ReconstructBgrDefectStream(IntPtr aVisualStream, int aLeft, int aTop, int aWidth, int aHeight, int aRleBlocks, int aRegX, int aRegY)
        {
            // Returns before locking when there is no stream or the box has no width.
            if (aVisualStream == IntPtr.Zero || aWidth <= 0)
            {
                return;
            }
            Lock();
            ushort* blocks = (ushort*)aVisualStream.ToPointer();
            // Colour bytes begin right after the 2 * aRleBlocks UInt16 values of the block table.
            byte* pixel = (byte*)(blocks + 2 * aRleBlocks);
            long position = 0;
            for (int block = 0; block < aRleBlocks; block++)
            {
                // position counts pixels through the box row by row across all blocks; skipped
                // pixels advance it without reading colour bytes.
                position += blocks[2 * block];
                for (int live = blocks[2 * block + 1]; live > 0; live--, position++, pixel += 3)
                {
                    long x = aLeft + position % aWidth;
                    long y = aTop + position / aWidth;
                    // Width 10 and a block (12, 3) give positions 12 to 14, i.e. row 1, columns 2
                    // to 4; pixels outside the box or buffer still consume their 3 bytes, and B
                    // ends up in the low byte, R in bits 16 to 23.
                    if (position / aWidth < aHeight && x >= 0 && x < mWidth && HasLine(y))
                    {
                        ((int*)LinePtr(y))[x] = pixel[0] | (pixel[1] << 8) | (pixel[2] << 16);
                    }
                }
            }
            Unlock();
        }
        #endregion

        #region Bitmap Methods
        unsafe void FromBitmap(Bitmap aBitmap, int aLineOffset, PixelFormat aFormat)
        {
            int columns = Math.Min(aBitmap.Width, mWidth);
            // LockBits converts to the requested 32-bit format, so every source pixel is 4 bytes
            // whatever the bitmap's own format.
            BitmapData data = aBitmap.LockBits(new Rectangle(0, 0, aBitmap.Width, aBitmap.Height), ImageLockMode.ReadOnly, aFormat);
            Lock();
            for (int y = 0; y < aBitmap.Height; y++)
            {
                // Bitmap lines that land outside the buffer after the offset are dropped.
                if (HasLine(y + aLineOffset))
                {
                    TubeInterop.MSVCRT.MemCpy(LinePtr(y + aLineOffset), (byte*)data.Scan0.ToPointer() + (long)y * data.Stride, (ulong)columns * 4);
                }
            }
            Unlock();
            aBitmap.UnlockBits(data);
            ColumnsInUse = columns;
            // The used rows count the bitmap's height clamped to Height, not the offset lines.
            RowsInUse = Math.Min(aBitmap.Height, mHeight);
        }

        /// <summary>Copies the bitmap into the buffer starting at line aLineOffset (may be negative)</summary>
        public void FromBitmap(Bitmap aBitmap, int aLineOffset)
        {
            FromBitmap(aBitmap, aLineOffset, PixelFormat.Format32bppRgb);
        }

        public void FromBitmapARGB(Bitmap aBitmap)
        {
            FromBitmap(aBitmap, 0, PixelFormat.Format32bppArgb);
        }

        /// <summary>Bitmap of aColumns columns from the lines aFromLine (default 0, may be negative) to aToLinePlus1 (default aRows)</summary>
        public unsafe Bitmap ToBitmapCR(int aColumns, int aRows, int? aFromLine, int? aToLinePlus1)
        {
            int fromLine = aFromLine ?? 0;
            int toLine = aToLinePlus1 ?? aRows;
            // Height is toLine - fromLine; a negative fromLine reads margin rows through LinePtr.
            Bitmap bitmap = new Bitmap(aColumns, toLine - fromLine, PixelFormat.Format32bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            Lock();
            for (int line = fromLine; line < toLine; line++)
            {
                TubeInterop.MSVCRT.MemCpy((byte*)data.Scan0.ToPointer() + (long)(line - fromLine) * data.Stride, LinePtr(line), (ulong)Math.Min(aColumns, mWidth) * 4);
            }
            Unlock();
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public virtual Bitmap ToBitmap(bool wholeBitmap = false, int? fromLine = null, int? toLinePlus1 = null)
        {
            // The whole buffer uses Width and Height, otherwise the used size.
            return ToBitmapCR(wholeBitmap ? Width : ColumnsInUse, wholeBitmap ? Height : RowsInUse, fromLine, toLinePlus1);
        }

        public virtual unsafe Bitmap ToBitmap2(ref Bitmap CopyBitmap, bool wholeBitmap = false, int? fromLine = null, int? toLinePlus1 = null, int? fromColumn = null, int? toColumnPlus1 = null)
        {
            int fromL = fromLine ?? 0;
            int toL = toLinePlus1 ?? (wholeBitmap ? Height : RowsInUse);
            int fromC = fromColumn ?? 0;
            int columns = (toColumnPlus1 ?? (wholeBitmap ? Width : ColumnsInUse)) - fromC;
            // The caller's bitmap is reused only when its size matches; otherwise it is disposed
            // and replaced through the ref parameter.
            if (CopyBitmap != null && (CopyBitmap.Width != columns || CopyBitmap.Height != toL - fromL))
            {
                CopyBitmap.Dispose();
                CopyBitmap = null;
            }
            if (CopyBitmap == null)
            {
                CopyBitmap = new Bitmap(columns, toL - fromL, PixelFormat.Format32bppRgb);
            }
            BitmapData data = CopyBitmap.LockBits(new Rectangle(0, 0, columns, toL - fromL), ImageLockMode.WriteOnly, CopyBitmap.PixelFormat);
            Lock();
            for (int line = fromL; line < toL; line++)
            {
                // fromC is in pixels, so it is scaled to bytes before adding to the line address.
                TubeInterop.MSVCRT.MemCpy((byte*)data.Scan0.ToPointer() + (long)(line - fromL) * data.Stride, LinePtr(line) + fromC * 4, (ulong)columns * 4);
            }
            Unlock();
            CopyBitmap.UnlockBits(data);
            return CopyBitmap;
        }

        public Bitmap AsGrayscaleToBitmap(bool aUseSignedBytes = false)
        {
            return AsGrayscaleToBitmapUnsigned(ColumnsInUse, RowsInUse, 0, 1, aUseSignedBytes);
        }

        /// <summary>Bitmap of a compact byte buffer (four gray pixels per Int32); aSrcLeftBound in Int32, values divided by aScaleFactor</summary>
        public unsafe Bitmap AsGrayscaleToBitmapUnsigned(int aDestWidth, int aDestHeight, int aSrcLeftBound, int aScaleFactor, bool aUseSignedBytes)
        {
            Bitmap bitmap = new Bitmap(aDestWidth, aDestHeight, PixelFormat.Format32bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, aDestWidth, aDestHeight), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            int rows = Math.Min(aDestHeight, RowsInUse);
            // Each Int32 holds four gray bytes, so width 100 with left bound 10 leaves at most
            // (100 - 10) * 4 = 360 columns.
            int columns = Math.Min(aDestWidth, Math.Min(ColumnsInUse, (mWidth - aSrcLeftBound) * 4));
            Lock();
            for (int y = 0; y < rows; y++)
            {
                byte* src = LinePtr(y) + aSrcLeftBound * 4;
                uint* dst = (uint*)((byte*)data.Scan0.ToPointer() + (long)y * data.Stride);
                for (int x = 0; x < columns; x++)
                {
                    // Signed bytes are shifted by 128 modulo 256 (stored 0x80 becomes 0, 0x00
                    // becomes 128), then divided and repeated in R, G and B.
                    uint value = (uint)((aUseSignedBytes ? (src[x] + 128) & 0xFF : src[x]) / aScaleFactor);
                    dst[x] = (value << 16) + (value << 8) + value;
                }
            }
            Unlock();
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>[WPF] Writes the 32 bit pixels of columns aLeft..aRight from line aTop + RegY; the buffer must be locked</summary>
        public virtual void WritePixels4Bpp(ref TubeBase.nqDynamicWriteableBitmap aWBitmap, int RegY, int aLeft, int aRight, int aTop, int aWidth, int aHeight)
        {
            // Goes through MemoryPtr, so it throws unless locked; the address is neither wrapped
            // by the ring mask nor shifted by TopLine.
            IntPtr start = MemoryPtr + (aTop + RegY) * Stride + aLeft * 4;
            aWBitmap.WritePixels(new Int32Rect(0, 0, aRight - aLeft, aHeight), start, aWidth * 4 * aHeight, Stride);
        }

        /// <summary>[WPF] Writes the 8 bit (Indexed8) pixels of columns aLeft..aRight from line aTop + RegY; the buffer must be locked</summary>
        public void WritePixels1Bpp(ref TubeBase.nqDynamicWriteableBitmap aWBitmap, int RegY, int aLeft, int aRight, int aTop, int aWidth, int aHeight)
        {
            // Indexed8 rows are one byte per pixel, so aLeft is added as a byte offset without
            // scaling.
            IntPtr start = MemoryPtr + (aTop + RegY) * Stride + aLeft;
            aWBitmap.WritePixels(new Int32Rect(0, 0, aRight - aLeft, aHeight), start, aWidth * 4 * aHeight, Stride);
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            // Dispose already released the memory, so the finalizer must not run for this object.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Views and mapped buffers never free; clearing both pointers keeps a second Dispose
            // from freeing the same block again.
            if (mOwnsMemory && mNativeResource != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(mNativeResource);
            }
            mNativeResource = IntPtr.Zero;
            mNativeAlignedResource = IntPtr.Zero;
        }

        ~ExclusiveNativeBuffer()
        {
            // Frees owned memory when Dispose was never called.
            Dispose(false);
        }
        #endregion
    }
}
