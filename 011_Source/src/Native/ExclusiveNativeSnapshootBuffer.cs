/*
 * Wraps a circular native pixel buffer as a snapshot window with a top line and a next line, and
 * copies its rows into WPF writeable bitmaps or GDI+ bitmaps. Both line indices wrap through the
 * circular row mask, so a region that runs past the last base row continues at row zero. ToBitmap,
 * ToBitmap_offset and the CopyAreaPart routines call Lock before reading native memory and Unlock
 * afterwards. RealMemoryPtr yields a pointer only while the protector reads 1. Shift moves both
 * ends of the window together, so the window slides without changing its height.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Threading;

namespace Native
{
    /// <summary>
    /// Snapshot view over an ExclusiveNativeBuffer that also tracks the row just past its window.
    /// </summary>
    public sealed class ExclusiveNativeSnapshootBuffer : ExclusiveNativeBuffer
    {
        /// <summary>
        /// Row one past the last row of the window; the two derived constructors wrap it into the
        /// circular row range.
        /// </summary>
        int mNextLine;

        public int NextLine { get { return mNextLine; } }

        /// <summary>
        /// The caller passes the next line directly, and mIsMapped is set to true.
        /// </summary>
        public ExclusiveNativeSnapshootBuffer(int number, long mapPtr, string mapID, int width, int height, int stride, int topline, int nextline, ulong circularOffsetMask, ulong circularRowsMaskbool, int columnsInUse, int rowsInUse, int bytesPerPixel, bool circular = false)
            : base(number, mapPtr, mapID, width, height, stride, topline, circularOffsetMask, circularRowsMaskbool, columnsInUse, rowsInUse, bytesPerPixel, circular)
        {
            mIsMapped = true;
            mNextLine = nextline;
        }

        /// <summary>
        /// Both native resource fields point at the base buffer's aligned resource, so this view
        /// reads the same memory as baseBuffer.
        /// </summary>
        internal ExclusiveNativeSnapshootBuffer(int number, ExclusiveNativeBuffer baseBuffer, int baseBufferOffset, int size, bool circular = false)
            : base(number, baseBuffer, baseBufferOffset, size, circular)
        {
            mNativeResource = baseBuffer.mNativeAlignedResource;
            mNativeAlignedResource = baseBuffer.mNativeAlignedResource;
            // Next line is top plus height, wrapped when circular; e.g. top 1000, height 100 and
            // mask 1023 give 1100 & 1023 = 76.
            mNextLine = mTopLine+mHeight;
            if (mIsCircular)
            {
                // The mask is narrowed to int, so only its low 32 bits take part in the row
                // arithmetic.
                int circularrow = (int)mCircularRowsMask;
                mNextLine &= circularrow;
            }
        }

        /// <summary>
        /// Unlike the offset constructor, mNativeResource is taken from the base buffer's own
        /// mNativeResource rather than from its aligned resource.
        /// </summary>
        internal ExclusiveNativeSnapshootBuffer(int number, ExclusiveNativeBuffer baseBuffer, int topline, int width, int height, bool circular = false)
            : base(number, baseBuffer, topline, width, height, circular)
        {
            mNativeResource = baseBuffer.mNativeResource;
            mNativeAlignedResource = baseBuffer.mNativeAlignedResource;
            mNextLine = mTopLine + mHeight;
            if (mIsCircular)
            {
                int circularrow = (int)mCircularRowsMask;
                mNextLine &= circularrow;
            }
        }


        /// <summary>
        /// Both ends move by aOffset and wrap, so negative offsets work: with mask 1023, (0 + -1)
        /// &amp; 1023 gives row 1023.
        /// </summary>
        public void Shift(int aOffset)
        {
            mTopLine=ApplyOffset(mTopLine,aOffset);
            mNextLine=ApplyOffset(mNextLine,aOffset);
        }

        /// <summary>
        /// Delegates to the base class's circular distance between the two line indices.
        /// </summary>
        public int GetLinesDiff(int aProducer,int aConsumer)
        {
            return GetCircularLinesDiff(aProducer,aConsumer);
        }


        /// <summary>
        /// Address of the window's first row: the aligned resource plus mTopLine rows of Stride
        /// bytes.
        /// </summary>
        override public IntPtr RealMemoryPtr
        {
            get
            {
                // Interlocked.Read gives an atomic 64-bit read of the protector; any value other
                // than 1 makes the getter throw.
                if (Interlocked.Read(ref mProtector) == 1)
                {
                    return mNativeAlignedResource + mTopLine * Stride;
                }
                else
                {
                    throw new Exception("Access to unlocked ressource is prohibited.");
                }
            }
        }
        
        /// <summary>
        /// Adds and masks, which acts as a modulo only when the mask is one less than a power of
        /// two.
        /// </summary>
        public int ApplyOffset(int aBase, int aOffset)
        {
            return ((aBase + aOffset) & (int)mCircularRowsMask);
        }
        
        /// <summary>
        /// 64-bit overload; here the full mask is used rather than its low 32 bits.
        /// </summary>
        public long ApplyOffset(long aBase, long aOffset)
        {
            return ((aBase + aOffset) & (long)mCircularRowsMask);
        }
        
        /// <summary>
        /// Unsigned overload; an overflowing sum wraps modulo 2^64, and the low bits kept by the
        /// mask match the signed forms.
        /// </summary>
        public ulong ApplyOffset(ulong aBase, ulong aOffset)
        {
            return ((aBase + aOffset) & (ulong)mCircularRowsMask);
        }

        /// <summary>
        /// Writes rows starting RegY + aTop below the top line into the target bitmap, splitting
        /// the write in two when the region crosses the end of the base buffer.
        /// </summary>
        override public void WritePixels4Bpp(ref TubeBase.nqDynamicWriteableBitmap aWBitmap,int RegY, int aLeft, int aRight, int aTop, int aWidth, int aHeight)
        {
            int width = aRight - aLeft;
            int nextline = ApplyOffset(mNextLine, RegY + aTop);
            int topline = ApplyOffset(mTopLine, RegY + aTop);
            // Byte offset of the first pixel: column bytes plus the wrapped row times Stride.
            long upperStart = aLeft * mBytesPerPixel + topline * Stride;
            IntPtr upperStart_IntPtr = new IntPtr(MemoryPtr.ToInt64()+upperStart);
            // The region ends before the last base row, so one contiguous write covers it.
            if (topline + aHeight <= mBaseBufferHeight)
            {
                aWBitmap.WritePixels(new Int32Rect(0, 0, width, aHeight), upperStart_IntPtr, aWidth * mBytesPerPixel * aHeight, Stride);
                return;
            }
            // Rows left before the wrap; e.g. base height 1024 and topline 1000 give 24.
            int upperHeight = mBaseBufferHeight - topline;
            if (aHeight <= upperHeight)
            {
                aWBitmap.WritePixels(new Int32Rect(0, 0, width, aHeight), upperStart_IntPtr, aWidth * 4 * aHeight, Stride);
            }
            else
            {
                // The first part fills the target from row 0 with the rows up to the end of the
                // base buffer.
                try
                {
                    aWBitmap.WritePixels(new Int32Rect(0, 0, width, upperHeight), upperStart_IntPtr, aWidth * 4 * upperHeight, Stride);
                }
                catch (Exception ex)
                {
                    // Rethrows with the sizes involved, keeping the original exception as the
                    // inner one.
                    throw new Exception(string.Format("width = {0}, upperHeight = {1}, aWidth = {2}, aHeight = {3}",width, upperHeight, aWidth, aHeight), ex);
                }
                // The remaining rows continue from base row zero; e.g. aHeight 100 with 24 upper
                // rows leaves 76, written at target row 24.
                int lowerHeight = aHeight - upperHeight;
                // The lower part starts at base row zero, so only the column offset is added.
                IntPtr lowerStart_IntPtr = new IntPtr(MemoryPtr.ToInt64() + aLeft * 4);
                aWBitmap.WritePixels(new Int32Rect(0, upperHeight, width, lowerHeight), lowerStart_IntPtr, aWidth * 4 * lowerHeight, Stride);
            }
        }

        /// <summary>
        /// Copies rows fromLine up to toLinePlus1 into a new 32bpp bitmap one int per pixel;
        /// wholeBitmap chooses Width and Height instead of the in-use counts.
        /// </summary>
        override unsafe public Bitmap ToBitmap(bool wholeBitmap=false, int? fromLine=null, int? toLinePlus1=null)
        {
            int int_usedColumns = wholeBitmap ? Width : ColumnsInUse;
            
            int int_usedRows = wholeBitmap ? Height : RowsInUse;

            int int_fromLine = fromLine == null ? 0 : fromLine.Value;
            
            int toLine = toLinePlus1 == null ? int_usedRows : toLinePlus1.Value;
            
            // The result height is the requested span; e.g. fromLine 10 and toLinePlus1 50 give 40
            // rows.
            int_usedRows = toLine - int_fromLine;
            Bitmap copyBitmap = new Bitmap(int_usedColumns, int_usedRows, PixelFormat.Format32bppRgb);
            Rectangle copyRectangle = new Rectangle(0, 0, int_usedColumns, int_usedRows);
            BitmapData copyData = copyBitmap.LockBits(copyRectangle, ImageLockMode.WriteOnly, copyBitmap.PixelFormat);

            // The native lock is held only while copying, inside the bitmap's LockBits and
            // UnlockBits.
            Lock();
            IntPtr aBitmapSource_Scan0 = copyData.Scan0;
            IntPtr memPtr = MemoryPtr;
            int* A = (int*)(aBitmapSource_Scan0.ToPointer());
            int* B = (int*)(memPtr.ToPointer());

            int circularrow = (int)mCircularRowsMask;
            int int_y = 0;
            for (int y = int_fromLine; y < toLine; y++)
            {
                for (int x = 0; x < int_usedColumns; x++)
                {
                    // Source index counts ints: the wrapped row times Width plus x, so source rows
                    // are taken as Width pixels apart.
                    ulong source_Offset = (ulong)((Width * ((y + mTopLine) & circularrow)) + x);
                    
                    // The destination is packed at int_usedColumns ints per row; for
                    // Format32bppRgb the GDI+ stride equals width times 4.
                    long destination_Offset = (int_usedColumns * int_y) + x;
                    *(int*)((long)A + (destination_Offset << 2)) = *((int*)((ulong)(source_Offset << 2) + (ulong) B));
                }
                int_y++;
            }
            Unlock();

            copyBitmap.UnlockBits(copyData);


            return copyBitmap;
        }

        /// <summary>
        /// Like ToBitmap, but also crops columns, reuses the caller's bitmap through ref, and
        /// copies each row with one block copy.
        /// </summary>
        override unsafe public Bitmap ToBitmap2(ref Bitmap CopyBitmap, bool wholeBitmap = false, int? fromLine = null, int? toLinePlus1 = null,int? fromColumn=null, int? toColumnPlus1=null)
        {
            int int_usedColumns = wholeBitmap ? Width : ColumnsInUse;

            int int_usedRows = wholeBitmap ? Height : RowsInUse;

            int int_fromLine = fromLine == null ? 0 : fromLine.Value;

            int toLine = toLinePlus1 == null ? int_usedRows : toLinePlus1.Value;

            int_usedRows = toLine - int_fromLine;

            int int_fromColumn = fromColumn == null ? 0 : fromColumn.Value;
            int toColumn = (toColumnPlus1 == null ? int_usedColumns : toColumnPlus1.Value);
            int_usedColumns = toColumn - int_fromColumn;
            // A null bitmap is created, and one of the wrong size is disposed and replaced, so the
            // caller ends up with a bitmap of exactly the cropped size.
            if (CopyBitmap == null)
            {
                CopyBitmap = new Bitmap(int_usedColumns, int_usedRows, PixelFormat.Format32bppRgb);
            }
            else
            {
                if (CopyBitmap.Width != int_usedColumns || CopyBitmap.Height != int_usedRows)
                {
                    CopyBitmap.Dispose();
                    CopyBitmap = new Bitmap(int_usedColumns, int_usedRows, PixelFormat.Format32bppRgb);
                }
            }
            Rectangle copyRectangle = new Rectangle(0, 0, int_usedColumns, int_usedRows);
            BitmapData copyData = CopyBitmap.LockBits(copyRectangle, ImageLockMode.WriteOnly, CopyBitmap.PixelFormat);
            // The destination stride comes from LockBits, so padded bitmap rows are honoured.
            CopyAreaPartByteFastBlock(copyData.Scan0, copyData.Stride, int_fromColumn, int_fromLine, toLine, int_usedColumns);

            CopyBitmap.UnlockBits(copyData);


            return CopyBitmap;
        }

        /// <summary>
        /// Source rows are Width ints apart, the destination is packed at usedColumns ints per row,
        /// and fromColumn shifts the source start.
        /// </summary>
        unsafe void CopyAreaPartInt(IntPtr aBitmapSource_Scan0, int int_fromColumn, int int_fromLine, int int_toLinePlus1, int usedColumns)
        {
            Lock();

            IntPtr memPtr = MemoryPtr;
            int* A = (int*)(aBitmapSource_Scan0.ToPointer());
            
            int* B = ((int*)(memPtr.ToPointer()))+ int_fromColumn;

            int circularrow = (int)mCircularRowsMask;
            int int_y = 0;
            for (int line = int_fromLine; line < int_toLinePlus1; line++)
            {
                ulong loffset = (ulong)(( (Width * ((line + mTopLine) & circularrow))));
                long roffset = (long)(usedColumns * int_y);

                // Offsets are cast to int, so each byte offset must stay below 2^31.
                var lA = ((int*)((IntPtr)A + (int)(roffset << 2)));
                var rB = ((int*)( (IntPtr)B + (int)(loffset<<2))); 
                for (int column = 0; column < usedColumns; column++)
                {
                    *lA++ = *rB++;
                }

                int_y++;
            }
            Unlock();
        }
        /// <summary>
        /// Source rows step by Stride and destination rows by the given bitmap stride, while the
        /// start column is scaled by mBytesPerPixel; the inner loop still moves one int per column.
        /// </summary>
        unsafe void CopyAreaPartByte(IntPtr aBitmapSource_Scan0, int aBitmapSource_Stride, int int_fromColumn, int int_fromLine, int int_toLinePlus1,int usedColumns)
        {
            Lock();

            IntPtr memPtr = MemoryPtr;
            byte* A = (byte*)(aBitmapSource_Scan0.ToPointer());

            byte* B = ((byte*)(memPtr.ToPointer())) + (int_fromColumn * mBytesPerPixel);

            int circularrow = (int)mCircularRowsMask;
            int int_y = 0;
            for (int line = int_fromLine; line < int_toLinePlus1; line++)
            {
                ulong loffset = (ulong)(((Stride * ((line + mTopLine) & circularrow))));
                long roffset = (long)(aBitmapSource_Stride * int_y);

                var lA = ((int*)( (IntPtr)A+ (int)roffset));
                var rB = ((int*)((IntPtr)B + (int)loffset));
                for (int column = 0; column < usedColumns; column++)
                {
                    *lA++ = *rB++;
                }

                int_y++;

            }
            Unlock();
        }

        /// <summary>
        /// Copies each row with one MemCpy of usedColumns * mBytesPerPixel bytes, e.g. 640 columns
        /// at 4 bytes give 2560 bytes, using the same row addressing as CopyAreaPartByte.
        /// </summary>
        unsafe void CopyAreaPartByteFastBlock(IntPtr aBitmapSource_Scan0, int aBitmapSource_Stride, int int_fromColumn, int int_fromLine, int int_toLinePlus1, int usedColumns)
        {
            Lock();

            IntPtr memPtr = MemoryPtr;
            byte* A = (byte*)(aBitmapSource_Scan0.ToPointer());

            byte* B = ((byte*)(memPtr.ToPointer())) + (int_fromColumn * mBytesPerPixel);

            ulong blockSize = (ulong)(usedColumns * mBytesPerPixel);
            int circularrow = (int)mCircularRowsMask;
            int int_y = 0;
            for (int line = int_fromLine; line < int_toLinePlus1; line++)
            {
                ulong loffset = (ulong)(((Stride * ((line + mTopLine) & circularrow))));
                long roffset = (long)(aBitmapSource_Stride * int_y);
                void* lA = (void*)((byte*)A + roffset);
                void* rB = (void*)((byte*)B + loffset);


                TubeInterop.MSVCRT.MemCpy(lA,rB , blockSize);
                int_y++;
            }

            Unlock();
        }

        /// <summary>
        /// Copies all used rows into a new bitmap, masking the combined int index instead of the
        /// row index.
        /// </summary>
        unsafe public Bitmap ToBitmap_offset(bool wholeBitmap = false)
        {
            int int_usedColumns = wholeBitmap ? Width : ColumnsInUse;

            int int_usedRows = wholeBitmap ? Height : RowsInUse;
            Bitmap copyBitmap = new Bitmap(int_usedColumns, int_usedRows, PixelFormat.Format32bppRgb);
            Rectangle copyRectangle = new Rectangle(0, 0, int_usedColumns, int_usedRows);
            BitmapData copyData = copyBitmap.LockBits(copyRectangle, ImageLockMode.WriteOnly, copyBitmap.PixelFormat);

            Lock();
            IntPtr aBitmapSource_Scan0 = copyData.Scan0;
            IntPtr memPtr = MemoryPtr;
            int* A = (int*)(aBitmapSource_Scan0.ToPointer());
            int* B = (int*)(memPtr.ToPointer());

            // The byte mask shifted right by two masks int indices; e.g. 0xFFFF becomes 0x3FFF.
            ulong maskU = mCircularOffsetMask >>2;
            for (int y = 0; y < int_usedRows; y++)
            {
                for (int x = 0; x < int_usedColumns; x++)
                {
                    ulong source_Offset = (ulong)((Width * (y + mTopLine-50)) + x);

                    long destination_Offset = (copyBitmap.Width * y) + x;
                    *(int*)((long)A + (destination_Offset << 2)) = *((int*)((((ulong)(source_Offset & maskU)) << 2) + (ulong)B));
                }
            }
            Unlock();

            copyBitmap.UnlockBits(copyData);
            return copyBitmap;
        }
    }
}
