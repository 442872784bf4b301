/*
 * Converts and moves pixel data between native image buffers, GDI+ bitmaps and files. Most
 * routines lock every ExclusiveNativeBuffer they touch, read MemoryPtr, walk rows with raw
 * pointers and unlock again. They then set the destination's RowsInUse and ColumnsInUse so later
 * calls know how much data is valid. Snapshot sources are ring buffers: a logical row becomes a
 * physical row by adding TopLine (or an offset) and masking with CircularRowsMask, so copies
 * unroll the ring into a linear buffer, and the AppendBufferContinuous family builds a destination
 * part by part while returning the ring row where the next part starts. The split, compact and
 * uncompact routines repack 32-bit pixels into per-channel buffers holding one, two or four
 * samples per 32-bit word and back again. The save helpers write buffers as BMP files or numbered
 * text dumps, and EmergencySaveImages writes a full set plus an Info.txt into a new timestamped
 * folder.
 */
using Native;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows.Forms;

namespace TubeSystem
{
    /// <summary>
    /// Provides utility routines for image buffers
    /// </summary>
    public static class nqUtilities
    {
        /// <summary>Apply white balance to the LUT</summary>
        /// <param name="aWhiteBalBuffer">Buffer for the lut of the white balance</param>
        public unsafe static void CalculateWhtBalLUT(ExclusiveNativeBuffer aWhiteBalBuffer, string aPathRenlatixConfig, string aWhiteBalanceFileName, int aWhiteBalBlueAverage, int aWhiteBalGreenAverage,
            int aWhiteBalRedAverage, bool aVMirror, bool aHMirror)
        {
            // Builds a per-pixel white-balance gain table in aWhiteBalBuffer from an image file:
            // each colour channel becomes average * 128 / measured value, with the measured value
            // raised to at least 1 and the result capped at 255. A missing file throws
            // FileNotFoundException before anything is loaded. The buffer is refilled from the
            // bitmap and then rewritten in place, so its previous content is lost.
            string fullPath = System.IO.Path.Combine(aPathRenlatixConfig, aWhiteBalanceFileName);

            // Check the white balance file
            if (!System.IO.File.Exists(fullPath))
            {
                throw new FileNotFoundException("CalculateWhtBalLUT: File not found", fullPath);
            }

            // GDI+ decodes the file; mirroring is applied to this bitmap before its pixels are
            // copied into the buffer.
            System.Drawing.Bitmap whtBalInBtm = new System.Drawing.Bitmap(fullPath);

            // Handle mirror modes
            if (aHMirror)
            {
                // The horizontal mirror swaps left and right. With both flags set, the two flips
                // together give a 180 degree rotation.
                whtBalInBtm.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);
            }
            if (aVMirror)
            {
                // Rotate180FlipX amounts to a vertical flip, so this mirrors top and bottom.
                whtBalInBtm.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
            }

            aWhiteBalBuffer.FromBitmapARGB(whtBalInBtm);
            // MemoryPtr is read only between Lock and Unlock, and all pointer work below stays
            // inside that window.
            aWhiteBalBuffer.Lock();

            // Initial pointers
            System.IntPtr whtBalanceSrc = aWhiteBalBuffer.MemoryPtr; //Same scaning line
            // Width is the row pitch in 32-bit elements here, so element (line, col) sits at line
            // * Width + col.
            int whtBalancePitch = aWhiteBalBuffer.Width;
            int whtBalanceValue;

            int* whtBal = (int*)whtBalanceSrc.ToPointer();
            for (int line = 0; line < aWhiteBalBuffer.Height; line++)
            { //Navigating in lines
                for (int col = 0; col < whtBalancePitch; col++)
                {   //Navigating in columns
                    int lut;
                    int inValue;
                    uint blue, green, red;

                    //Offset of the element we want to process
                    lut = (line * whtBalancePitch) + col;

                    // Each element holds a pixel with B in bits 0-7, G in bits 8-15 and R in bits
                    // 16-23; the top byte is ignored.
                    inValue = whtBal[lut];
                    blue = (uint)(inValue & 0x000000ff);
                    // A zero channel is raised to 1 so the division below never divides by zero. A
                    // black pixel therefore gets the largest gain, which is then capped at 255.
                    if (blue < 1)
                    {
                        blue = 1;
                    }
                    green = (uint)((inValue >> 8) & 0x000000ff);
                    if (green < 1)
                    {
                        green = 1;
                    }
                    red = (uint)((inValue >> 16) & 0x000000ff);
                    if (red < 1)
                    {
                        red = 1;
                    }
                    // Gain = average * 128 / measured. Example: average 100 with measured 200
                    // gives 64, and measured 50 gives 256, which is saturated to 255. A pixel
                    // equal to the average yields 128.
                    blue = (uint)((aWhiteBalBlueAverage * 128) / ((float)(blue)));
                    if (blue > 255)
                    {
                        blue = 255;
                    }
                    green = (uint)((aWhiteBalGreenAverage * 128) / ((float)(green)));
                    if (green > 255)
                    {
                        green = 255;
                    }
                    red = (uint)((aWhiteBalRedAverage * 128) / ((float)(red)));
                    if (red > 255)
                    {
                        red = 255;
                    }
                    // The three gains are repacked as R<<16 | G<<8 | B with a zero top byte and
                    // replace the source pixel.
                    whtBalanceValue = (int)((red * 65536) + (green * 256) + blue);

                    whtBal[lut] = whtBalanceValue;

                }
            }
            aWhiteBalBuffer.Unlock();

        }

        /// <summary>Crates a bitmap from the specified buffers.</summary>
        /// <param name="aSrcRedBuffer">Buffer for the source red.</param>
        /// <param name="aSrcGreenBuffer">Buffer for the source green.</param>
        /// <param name="aSrcBlueBuffer">Buffer for the source blue.</param>
        /// <param name="aScaleFactor">The scale factor.</param>
        public unsafe static Bitmap CreateBitmapFromChannels(int aDestWidth, int aDestHeight, int aSrcLeftBound,
            ExclusiveNativeBuffer aSrcRedBuffer, ExclusiveNativeBuffer aSrcGreenBuffer, ExclusiveNativeBuffer aSrcBlueBuffer, int aScaleFactor)
        {
            // Merges three single-channel buffers of 32-bit samples into a new 32bpp RGB bitmap
            // sized by the red buffer's ColumnsInUse and RowsInUse. Each sample is divided by
            // aScaleFactor and saturated at 255. A zero scale factor throws DivideByZeroException
            // from the integer division. The caller owns the returned bitmap and must dispose it.
            Bitmap destBitmap = new Bitmap(aSrcRedBuffer.ColumnsInUse, aSrcRedBuffer.RowsInUse, PixelFormat.Format32bppRgb);
            var bitmapRect = new Rectangle(0, 0, aSrcRedBuffer.ColumnsInUse, aSrcRedBuffer.RowsInUse);

            // LockBits gives direct write access to the bitmap's pixels; UnlockBits releases it
            // just before the method returns.
            BitmapData bitData = destBitmap.LockBits(bitmapRect, ImageLockMode.WriteOnly, destBitmap.PixelFormat);

            // All three sources are locked together because their pointers are used in the same
            // loop.
            aSrcRedBuffer.Lock();
            aSrcGreenBuffer.Lock();
            aSrcBlueBuffer.Lock();

            //Initial pointers
            IntPtr redData = aSrcRedBuffer.MemoryPtr;
            IntPtr greenData = aSrcGreenBuffer.MemoryPtr;
            IntPtr blueData = aSrcBlueBuffer.MemoryPtr;
            IntPtr destData = bitData.Scan0;

            // The red buffer's Width is used as the pitch for all three channels, so the green and
            // blue buffers must share its layout.
            int redScanPitch = aSrcRedBuffer.Width;

            int* bitDataPtr = (int*)destData.ToPointer();
            int* redMin = (int*)redData.ToPointer();
            int* greenMin = (int*)greenData.ToPointer();
            int* blueMin = (int*)blueData.ToPointer();

            for (int line = 0; line < aSrcRedBuffer.RowsInUse; line++)
            {    //Navigating in lines
                for (int colum = 0; colum < aSrcRedBuffer.ColumnsInUse; colum++)
                {   //Navigating in columns
                    int redSrcOffset, destOffset;
                    int redWordValue, greenWordValue, blueWordValue;
                    redSrcOffset = redScanPitch * line + colum + aSrcLeftBound; // Start position is aSrcLeftBound
                    // At 32 bits per pixel a bitmap row is exactly Width ints, so Width serves as
                    // the destination pitch.
                    destOffset = destBitmap.Width * line + colum;
                    // Example with aScaleFactor 4: sample 1000 becomes 250, while sample 1200
                    // becomes 300 and is saturated to 255.
                    redWordValue = redMin[redSrcOffset] / aScaleFactor;
                    //saturate at 8 bit
                    if (redWordValue > 255)
                    {
                        redWordValue = 255;
                    }
                    greenWordValue = greenMin[redSrcOffset] / aScaleFactor;
                    if (greenWordValue > 255)
                    {
                        greenWordValue = 255;
                    }
                    blueWordValue = blueMin[redSrcOffset] / aScaleFactor;
                    if (blueWordValue > 255)
                    {
                        blueWordValue = 255;
                    }
                    // Packed with R in bits 16-23, G in bits 8-15 and B in bits 0-7, the order
                    // Format32bppRgb expects.
                    bitDataPtr[destOffset] = ((redWordValue << 16) + (greenWordValue << 8) + blueWordValue);
                }
            }
            aSrcRedBuffer.Unlock();
            aSrcGreenBuffer.Unlock();
            aSrcBlueBuffer.Unlock();
            //Unlock destbufer
            destBitmap.UnlockBits(bitData);
            return destBitmap;
        }

        /// <summary>
        /// Renders an RGB tuple as a bitmap using the tuple's own ColumnsInUse and RowsInUse and no
        /// left offset. The byte-channel conversion is done by
        /// ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(ExclusiveNativeBufferRGBTuple aSrc, int aScaleFactor)
        {
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(aSrc.ColumnsInUse, aSrc.RowsInUse, 0, aSrc.R, aSrc.G, aSrc.B, aScaleFactor);
        }

        /// <summary>
        /// Same conversion as above, but with a caller-supplied size and left bound; the tuple's R,
        /// G and B buffers are passed on.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(int aDestWidth, int aDestHeight, int aSrcLeftBound, ExclusiveNativeBufferRGBTuple aSrc, int aScaleFactor)
        {
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(aDestWidth, aDestHeight, aSrcLeftBound, aSrc.R, aSrc.G, aSrc.B, aScaleFactor);
        }

        /// <summary>
        /// Overload for three separate channel buffers; every argument goes unchanged to
        /// CreateBitmapFromChannelsUnsignedByte.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(int aDestWidth, int aDestHeight, int aSrcLeftBound, ExclusiveNativeBuffer aSrcRedBuffer, 
            ExclusiveNativeBuffer aSrcGreenBuffer, ExclusiveNativeBuffer aSrcBlueBuffer, int aScaleFactor)
        {
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(aDestWidth, aDestHeight, aSrcLeftBound, aSrcRedBuffer, aSrcGreenBuffer, aSrcBlueBuffer, aScaleFactor);
        }

        /// <summary>
        /// Renders one channel as a grayscale bitmap sized by the buffer's ColumnsInUse and
        /// RowsInUse, starting at column 0.
        /// </summary>
        public static Bitmap CreateBitmapFromOneChannelByte(ExclusiveNativeBuffer aSrcBuffer, int aScaleFactor)
        {
            return aSrcBuffer.AsGrayscaleToBitmapUnsigned(aSrcBuffer.ColumnsInUse, aSrcBuffer.RowsInUse, 0, aScaleFactor, false);
        }

        /// <summary>
        /// Grayscale rendering with a caller-supplied size and left bound; the work is done by
        /// AsGrayscaleToBitmapUnsigned.
        /// </summary>
        public static Bitmap CreateBitmapFromOneChannelByte(int DestWidth, int DestHeight, int SrcLeftBound, ExclusiveNativeBuffer aSrcBuffer, int aScaleFactor)
        {
            return aSrcBuffer.AsGrayscaleToBitmapUnsigned(DestWidth, DestHeight, SrcLeftBound, aScaleFactor, false);
        }

        /// <summary>
        /// Copies srcBuffer into dstBuffer row by row using 64-bit moves, then copies the RowsInUse
        /// and ColumnsInUse counters. Both buffers are addressed with the source's row layout, so
        /// dstBuffer must be at least as large.
        /// </summary>
        public unsafe static void CopyBuffer(ExclusiveNativeBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer)
        {
            srcBuffer.Lock();
            dstBuffer.Lock();
            // Each 64-bit element carries two 32-bit pixels, so a row of Width pixels takes Width
            // / 2 elements. Width 1024 gives 512 moves per row.
            Int64 length = srcBuffer.Width / 2;
            IntPtr dst = dstBuffer.MemoryPtr; //Same scaning line
            IntPtr src = srcBuffer.MemoryPtr; //Same scaning line

            Int64* dstPtr = (Int64*)dst.ToPointer();
            Int64* srcPtr = (Int64*)src.ToPointer();

            Int64 dstOffset;
            Int64 srcOffset;

            for (Int64 line = 0; line < srcBuffer.RowsInUse; line++)
            {
                for (Int64 colum = 0; colum < length; colum++)
                {
                    //Offset de acordo com a largura do buffer
                    dstOffset = length * (line) + colum;
                    // Source and destination use the same offset, so every row keeps its position;
                    // only the first RowsInUse rows are copied.
                    srcOffset = length * (line) + colum;

                    *(dstPtr + dstOffset) = *(srcPtr + srcOffset);
                }
            }

            // The counters are copied after the data so the destination describes what it now
            // holds.
            dstBuffer.RowsInUse = srcBuffer.RowsInUse;
            dstBuffer.ColumnsInUse = srcBuffer.ColumnsInUse;
            srcBuffer.Unlock();
            dstBuffer.Unlock();
        }

        /// <summary>
        /// Unrolls a ring-buffer snapshot into a linear buffer. Logical row 0 is the source's
        /// TopLine, and each later row wraps through CircularRowsMask. Whole rows of Width pixels
        /// are copied, padding included, and the counters are copied afterwards.
        /// </summary>
        public unsafe static void CopyBuffer(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer)
        {
            ((ExclusiveNativeBuffer)srcBuffer).Lock();
            dstBuffer.Lock();
            // Width serves as the row pitch in ints for both the source and the destination.
            Int64 srcStride = ((ExclusiveNativeBuffer)srcBuffer).Width;
            IntPtr dst = dstBuffer.MemoryPtr; //Same scaning line
            IntPtr src = ((ExclusiveNativeBuffer)srcBuffer).MemoryPtr; //Same scaning line

            int* dstPtr = (int*)dst.ToPointer();
            int* srcPtr = (int*)src.ToPointer();

            Int64 SrcTopLine = ((ExclusiveNativeBuffer)srcBuffer).TopLine;
            // Masking with CircularRowsMask wraps the row index like a modulo when the ring has a
            // power-of-two row count and the mask is that count minus one.
            Int64 CircularRowsMask = (Int64)((ExclusiveNativeBuffer)srcBuffer).CircularRowsMask;

            for (Int64 line = 0; line < ((ExclusiveNativeBuffer)srcBuffer).RowsInUse; line++)
            {
                for (Int64 colum = 0; colum < srcStride; colum++)
                {
                    // Example: mask 1023, TopLine 1000 and RowsInUse 100 copy source rows
                    // 1000..1023 and then 0..75 into destination rows 0..99.
                    Int64 srcOffset = srcStride * ((line + SrcTopLine) & CircularRowsMask) + colum;
                    Int64 dstOffset = srcStride * (line) + colum;

                    *(dstPtr + dstOffset) = *(srcPtr + srcOffset);
                }
            }

            dstBuffer.RowsInUse = ((ExclusiveNativeBuffer)srcBuffer).RowsInUse;
            dstBuffer.ColumnsInUse = ((ExclusiveNativeBuffer)srcBuffer).ColumnsInUse;
            ((ExclusiveNativeBuffer)srcBuffer).Unlock();
            dstBuffer.Unlock();
        }

        /// <summary>
        /// WARNING: This routine assumes that zero fill between stride and shown width is not needed, e.g. all offsets are the same and rounded values to the 16-Byte boundary.
        /// </summary>
        /// <param name="srcBuffer"></param>
        /// <param name="dstBuffer"></param>
        public unsafe static void CopyBufferDataOnly(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer)
        {
            ((ExclusiveNativeBuffer)srcBuffer).Lock();
            // A faster ring unroll that copies only ColumnsInUse pixels per row, two at a time,
            // and leaves the rest of each destination row untouched. Stride is used here as a byte
            // count for both buffers, so the destination must have the same stride as the source.
            dstBuffer.Lock();
            Int64 srcStride = ((ExclusiveNativeBuffer)srcBuffer).Stride;
            IntPtr dst = dstBuffer.MemoryPtr; //Same scaning line
            IntPtr src = ((ExclusiveNativeBuffer)srcBuffer).MemoryPtr; //Same scaning line

            // use 64 bit wide elements (two pixels) to reduce loop compares
            int roundedUpHalfColumnsInUse = (((ExclusiveNativeBuffer)srcBuffer).ColumnsInUse + 1) >> 1;
            Int64 rowsInUse = ((ExclusiveNativeBuffer)srcBuffer).RowsInUse;

            byte* dstPtr = (byte*)dst.ToPointer();
            byte* srcPtr = (byte*)src.ToPointer();

            Int64 SrcTopLine = ((ExclusiveNativeBuffer)srcBuffer).TopLine;
            Int64 CircularRowsMask = (Int64)((ExclusiveNativeBuffer)srcBuffer).CircularRowsMask;

            for (Int64 line = 0; line < rowsInUse; line++)
            {
                ulong* dstActual = (UInt64*)dstPtr;
                // The source row address is ring row (line + TopLine) & mask times the byte
                // stride. The destination pointer simply advances one stride per line.
                ulong* srcActual = (UInt64*)(srcPtr + (srcStride * ((line + SrcTopLine) & CircularRowsMask)));
                for (Int64 colum = 0; colum < roundedUpHalfColumnsInUse; colum++)
                {
                    *dstActual++ = (*srcActual++);
                }
                dstPtr = dstPtr + srcStride;
            }

            dstBuffer.RowsInUse = ((ExclusiveNativeBuffer)srcBuffer).RowsInUse;
            dstBuffer.ColumnsInUse = ((ExclusiveNativeBuffer)srcBuffer).ColumnsInUse;
            ((ExclusiveNativeBuffer)srcBuffer).Unlock();
            dstBuffer.Unlock();
        }

        /// <summary>
        /// Copies n * RowsInUse ring rows, plus
        /// numberOfInvisibleExtraLinesToCopyBeforeAndAfterRepeat extra rows before and after,
        /// starting at TopLine moved by aYShift through the snapshot's ApplyOffset. Only the first
        /// columnsToCopy pixels of each row come from the source; the rest of the row up to Width
        /// is filled with zeros. The destination counters are set to the source's RowsInUse and
        /// ColumnsInUse, not to the number of rows written.
        /// </summary>
        public unsafe static void CopyBufferNTimesLength(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer, int n, int aYShift, 
            int numberOfInvisibleExtraLinesToCopyBeforeAndAfterRepeat, int columnsToCopy)
        {
            ((ExclusiveNativeBuffer)srcBuffer).Lock();
            dstBuffer.Lock();
            Int64 srcStride = ((ExclusiveNativeBuffer)srcBuffer).Width;
            IntPtr srcMemPtr = ((ExclusiveNativeBuffer)srcBuffer).MemoryPtr; //Same scaning line
            IntPtr dstMemPtr = dstBuffer.MemoryPtr; //Same scaning line

            int* srcPtr = (int*)srcMemPtr.ToPointer();
            int* dstPtr = (int*)dstMemPtr.ToPointer();

            Int64 SrcTopLine = srcBuffer.ApplyOffset(((ExclusiveNativeBuffer)srcBuffer).TopLine, aYShift);
            Int64 CircularRowsMask = (Int64)((ExclusiveNativeBuffer)srcBuffer).CircularRowsMask;

            // The row index starts negative and the destination row equals it, so the extra
            // leading rows are written before row 0 at MemoryPtr; the destination memory must
            // extend that far. Example: 2 extra lines, n 3 and RowsInUse 100 run line from -2 to
            // 301.
            for (Int64 line = -numberOfInvisibleExtraLinesToCopyBeforeAndAfterRepeat; line < n * ((ExclusiveNativeBuffer)srcBuffer).RowsInUse + numberOfInvisibleExtraLinesToCopyBeforeAndAfterRepeat; line++)
            {
                for (Int64 colum = 0; colum < columnsToCopy; colum++)
                {
                    // A negative index still maps to a valid ring row through the mask: with mask
                    // 1023 and a shifted top of 0, line -2 reads row 1022. Reading beyond
                    // RowsInUse continues through the ring and wraps at mask + 1 rows.
                    Int64 srcOffset = srcStride * ((line + SrcTopLine) & CircularRowsMask) + colum;
                    Int64 dstOffset = srcStride * (line) + colum;
                    *(dstPtr + dstOffset) = *(srcPtr + srcOffset);
                }
                for (Int64 colum = columnsToCopy; colum < srcStride; colum++)
                {
                    Int64 dstOffset = srcStride * (line) + colum;
                    *(dstPtr + dstOffset) = 0; // fill rest of line with zeros
                }
            }
            dstBuffer.RowsInUse = ((ExclusiveNativeBuffer)srcBuffer).RowsInUse;
            dstBuffer.ColumnsInUse = ((ExclusiveNativeBuffer)srcBuffer).ColumnsInUse;
            ((ExclusiveNativeBuffer)srcBuffer).Unlock();
            dstBuffer.Unlock();
        }

        /// <summary>
        /// Copies numberOfLines ring rows into dstBuffer starting at row destinationFromLine. The
        /// first source row lies sourceFromLine rows after TopLine, found through ApplyOffset. Each
        /// row is zero-filled beyond numberOfColumns. Rows before destinationFromLine keep their
        /// data, and RowsInUse becomes destinationFromLine + numberOfLines.
        /// </summary>
        public unsafe static void AppendBufferPart(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer,
            int sourceFromLine, int numberOfLines, int numberOfColumns, int destinationFromLine)
        {
            ((ExclusiveNativeBuffer)srcBuffer).Lock();
            dstBuffer.Lock();
            Int64 srcStride = ((ExclusiveNativeBuffer)srcBuffer).Width;
            IntPtr srcMemPtr = ((ExclusiveNativeBuffer)srcBuffer).MemoryPtr; //Same scaning line
            IntPtr dstMemPtr = dstBuffer.MemoryPtr; //Same scaning line

            int* srcPtr = (int*)srcMemPtr.ToPointer();
            // The destination start is computed in bytes as destinationFromLine rows of Width ints
            // at 4 bytes each. Example: Width 2048 and destinationFromLine 10 start 81920 bytes
            // in.
            int* dstPtr = (int*)((byte*)dstMemPtr.ToPointer() + destinationFromLine * srcStride * sizeof(int));

            Int64 SrcTopLine = srcBuffer.ApplyOffset(((ExclusiveNativeBuffer)srcBuffer).TopLine, sourceFromLine);
            Int64 CircularRowsMask = (Int64)((ExclusiveNativeBuffer)srcBuffer).CircularRowsMask;

            for (Int64 line = 0; line < numberOfLines; line++)
            {
                for (Int64 colum = 0; colum < numberOfColumns; colum++)
                {
                    Int64 srcOffset = srcStride * ((line + SrcTopLine) & CircularRowsMask) + colum;
                    Int64 dstOffset = srcStride * (line) + colum;
                    *(dstPtr + dstOffset) = *(srcPtr + srcOffset);
                }
                for (Int64 colum = numberOfColumns; colum < srcStride; colum++)
                {
                    Int64 dstOffset = srcStride * (line) + colum;
                    *(dstPtr + dstOffset) = 0; // fill rest of line with zeros
                }
            }
            // ColumnsInUse is overwritten with this call's numberOfColumns for the whole buffer.
            dstBuffer.ColumnsInUse = numberOfColumns;
            dstBuffer.RowsInUse = destinationFromLine + numberOfLines;
            ((ExclusiveNativeBuffer)srcBuffer).Unlock();
            dstBuffer.Unlock();
        }

        /// <summary>
        /// Appends one part of a multi-part copy from the ring snapshot to aDstBuffer and returns
        /// the ring row that follows the last row copied, so the next part can start there. The
        /// first part writes from destination row 0, and later parts start after the current
        /// RowsInUse. For the last part, aNumberOfLinesOfPartOrWhole is the total row count wanted
        /// and only the missing rows are copied; for every other part it is the part's own length.
        /// </summary>
        public unsafe static Int64 AppendBufferContinuous(bool aIsFirstPart,  bool aIsLastPart,
            ExclusiveNativeSnapshootBuffer aSrcBuffer, Int64 aSourceTopLine, ExclusiveNativeBuffer aDstBuffer,
            int aSourceOffset, int aNumberOfLinesOfPartOrWhole, int aNumberOfColumns)
        {
            ((ExclusiveNativeBuffer)aSrcBuffer).Lock();
            aDstBuffer.Lock();
            int destinationDifference = aIsFirstPart ? 0 : aDstBuffer.RowsInUse;
            // Example: with RowsInUse 300, a last part with total 1000 copies 700 rows into rows
            // 300..999, and RowsInUse becomes 1000.
            int numberOfLines = aIsLastPart ? (aNumberOfLinesOfPartOrWhole - aDstBuffer.RowsInUse) : (aNumberOfLinesOfPartOrWhole);
            Int64 srcStride = ((ExclusiveNativeBuffer)aSrcBuffer).Width;
            IntPtr srcMemPtr = ((ExclusiveNativeBuffer)aSrcBuffer).MemoryPtr; //Same scaning line
            IntPtr dstMemPtr = aDstBuffer.MemoryPtr; //Same scaning line
            Int64 srcOffset, line;

            int* srcPtr = (int*)srcMemPtr.ToPointer();
            // The destination start is destinationDifference rows of Width ints, expressed in
            // bytes.
            int* dstPtr = (int*)((byte*)dstMemPtr.ToPointer() + destinationDifference * srcStride * sizeof(int));

            // srcOffset is the ring row of the first source row: the caller's aSourceTopLine moved
            // by aSourceOffset through ApplyOffset.
            srcOffset = aSrcBuffer.ApplyOffset(aSourceTopLine, aSourceOffset);
            line = srcOffset;

            Int64 CircularRowsMask = (Int64)((ExclusiveNativeBuffer)aSrcBuffer).CircularRowsMask;

            Int64 sourceLine = 0;
            for (; sourceLine < numberOfLines; sourceLine++)
            {
                // Each source row wraps through the mask, while destination rows follow one
                // another from the start pointer.
                line = (sourceLine + srcOffset) & CircularRowsMask;
                Int64 lineBase = srcStride * line;
                Int64 lineBaseDest = srcStride * sourceLine;
                for (Int64 offset = 0; offset < aNumberOfColumns; offset++)
                {
                    Int64 source = lineBase + offset;
                    Int64 destination = lineBaseDest + offset;
                    *(dstPtr + destination) = *(srcPtr + source);
                }
                // Pixels past aNumberOfColumns up to the row pitch are zeroed, so every
                // destination row is fully defined up to Width.
                for (Int64 offset = aNumberOfColumns; offset < srcStride; offset++)
                {
                    Int64 dstOffset = srcStride * (sourceLine) + offset;
                    *(dstPtr + dstOffset) = 0; // fill rest of line with zeros
                }
            }

            // After the loop sourceLine equals numberOfLines, so this is the ring row just past
            // the copied block. With zero lines it is the start row itself, masked.
            line = (sourceLine + srcOffset) & CircularRowsMask;
            aDstBuffer.ColumnsInUse = aNumberOfColumns;
            aDstBuffer.RowsInUse = destinationDifference + numberOfLines;
            ((ExclusiveNativeBuffer)aSrcBuffer).Unlock();
            aDstBuffer.Unlock();
            return line;
        }

        /// <summary>
        /// Does the same row bookkeeping and returns the same next ring row as
        /// AppendBufferContinuous, but copies no pixels. The destination row count lives in the
        /// aDstBuffer_RowsInUse reference rather than in a buffer. A caller can use it to move
        /// through the ring and the part sequence without touching memory.
        /// </summary>
        public unsafe static Int64 AppendBufferContinuousSkipFull(bool aIsFirstPart, bool aIsLastPart, ExclusiveNativeSnapshootBuffer aSrcBuffer, Int64 aSourceTopLine, int aSourceOffset, int aNumberOfLinesOfPartOrWhole, ref int aDstBuffer_RowsInUse)
        {
            int destinationDifference = aIsFirstPart ? 0 : aDstBuffer_RowsInUse;
            int numberOfLines = aIsLastPart ? (aNumberOfLinesOfPartOrWhole - aDstBuffer_RowsInUse) : (aNumberOfLinesOfPartOrWhole);
            Int64 srcOffset = aSrcBuffer.ApplyOffset(aSourceTopLine, (long)aSourceOffset);
            Int64 CircularRowsMask = (Int64)((ExclusiveNativeBuffer)aSrcBuffer).CircularRowsMask;
            // The next ring row is the first row plus the rows taken, masked. Example: mask 1023,
            // first row 1000 and 100 lines give 76.
            Int64 line = (numberOfLines + srcOffset) & CircularRowsMask;
            aDstBuffer_RowsInUse = destinationDifference + numberOfLines;
            return line;
        }

        /// <summary>
        /// Only advances the destination row count, following the part rules of
        /// AppendBufferContinuous: the first part sets the count to its length, a middle part adds
        /// its length, and the last part fills up to the total. Example: a count of 400 plus a
        /// middle part of 200 gives 600, and a last part with total 1000 then gives 1000.
        /// </summary>
        public unsafe static void AppendBufferContinuousSkip(bool aIsFirstPart, bool aIsLastPart, int aNumberOfLinesOfPartOrWhole, ref int aDstBuffer_RowsInUse)
        {
            int destinationDifference = aIsFirstPart ? 0 : aDstBuffer_RowsInUse;
            int numberOfLines = aIsLastPart ? (aNumberOfLinesOfPartOrWhole - aDstBuffer_RowsInUse) : (aNumberOfLinesOfPartOrWhole);
            aDstBuffer_RowsInUse = destinationDifference + numberOfLines;
        }

        /// <summary>
        /// A ring unroll like the two-argument snapshot copy, except that logical row 0 is TopLine
        /// + aYShift. The shift is added directly and wrapped by the mask, so a negative shift
        /// reaches rows before TopLine. Example: mask 1023, TopLine 5 and aYShift -10 make row 0
        /// read ring row 1019.
        /// </summary>
        public unsafe static void CopyBuffer(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer, int aYShift)
        {
            ((ExclusiveNativeBuffer)srcBuffer).Lock();
            dstBuffer.Lock();
            Int64 srcStride = ((ExclusiveNativeBuffer)srcBuffer).Width;
            IntPtr dst = dstBuffer.MemoryPtr; //Same scaning line
            IntPtr src = ((ExclusiveNativeBuffer)srcBuffer).MemoryPtr; //Same scaning line

            int* dstPtr = (int*)dst.ToPointer();
            int* srcPtr = (int*)src.ToPointer();

            Int64 SrcTopLine = ((ExclusiveNativeBuffer)srcBuffer).TopLine + aYShift;
            Int64 CircularRowsMask = (Int64)((ExclusiveNativeBuffer)srcBuffer).CircularRowsMask;

            for (Int64 line = 0; line < ((ExclusiveNativeBuffer)srcBuffer).RowsInUse; line++)
            {
                for (Int64 colum = 0; colum < srcStride; colum++)
                {
                    Int64 srcOffset = srcStride * ((line + SrcTopLine) & CircularRowsMask) + colum;
                    Int64 dstOffset = srcStride * (line) + colum;
                    *(dstPtr + dstOffset) = *(srcPtr + srcOffset);
                }
            }

            dstBuffer.RowsInUse = ((ExclusiveNativeBuffer)srcBuffer).RowsInUse;
            dstBuffer.ColumnsInUse = ((ExclusiveNativeBuffer)srcBuffer).ColumnsInUse;
            ((ExclusiveNativeBuffer)srcBuffer).Unlock();
            dstBuffer.Unlock();
        }

        /// <summary>split UInt32 pixels into 3 channel buffers</summary>
        /// <param name="aInBuffer"></param>
        /// <param name="aOutRedBuffer"></param>
        /// <param name="aOutGreenBuffer"></param>
        /// <param name="aOutBlueBuffer"></param>
        public unsafe static void SplitToChannels(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutRedBuffer,
            ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            // Splits packed 32-bit pixels into three channel buffers that hold one sample per
            // 32-bit element. If any buffer is already locked on entry, the method throws a plain
            // Exception before locking anything. All three outputs share one pitch, taken from the
            // red output.
            if (aInBuffer.IsLocked)
            {
                throw new System.Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutRedBuffer.IsLocked)
            {
                throw new System.Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            if (aOutGreenBuffer.IsLocked)
            {
                throw new System.Exception("aOutGreenBuffer is locked in SplitToChannels()");
            }
            if (aOutBlueBuffer.IsLocked)
            {
                throw new System.Exception("aOutBlueBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();
            int srcStride = aInBuffer.Width;
            int outStride = aOutRedBuffer.Width;
            int iLine = 0;
            int iCol = 0;
            int rowsInUse = aInBuffer.RowsInUse;
            int columnsInUse = aInBuffer.ColumnsInUse;
            // RowsInUse and ColumnsInUse are clamped to the allocated Height and Width, so the
            // loops stay inside the input buffer.
            if (rowsInUse > aInBuffer.Height)
            {
                rowsInUse = aInBuffer.Height;
            }
            if (columnsInUse > aInBuffer.Width)
            {
                columnsInUse = aInBuffer.Width;
            }

            //Initial pointers
            IntPtr srcData = aInBuffer.MemoryPtr;
            IntPtr redData = aOutRedBuffer.MemoryPtr;
            IntPtr greenData = aOutGreenBuffer.MemoryPtr;
            IntPtr blueData = aOutBlueBuffer.MemoryPtr;

            int* srcPtr = (int*)srcData.ToPointer();
            int* redPtr = (int*)redData.ToPointer();
            int* greenPtr = (int*)greenData.ToPointer();
            int* bluePtr = (int*)blueData.ToPointer();


            for (iLine = 0; iLine < rowsInUse; iLine++)
            {    //Navigating in lines
                for (iCol = 0; iCol < columnsInUse; iCol++)
                {   //Navigating in columns
                    int value;
                    int r = 0;
                    int g = 0;
                    int b = 0;

                    // Bits 0-7, 8-15 and 16-23 of the element are split out, and the top byte is
                    // dropped.
                    value = srcPtr[srcStride * iLine + iCol];
                    r = value & 0x000000ff;
                    g = (value >> 8) & 0x000000ff;
                    b = (value >> 16) & 0x000000ff;

                    // Bits 16-23 of the source go to the red output, bits 8-15 to green, and bits
                    // 0-7 to blue.
                    redPtr[outStride * iLine + iCol] = b;
                    greenPtr[outStride * iLine + iCol] = g;
                    bluePtr[outStride * iLine + iCol] = r;
                }
            }

            // If rowsInUse is 0 the column loop never runs, so iCol stays 0 and the outputs report
            // zero columns as well as zero rows.
            aOutRedBuffer.RowsInUse = iLine; // == rowsInUse
            aOutGreenBuffer.RowsInUse = iLine; // == rowsInUse
            aOutBlueBuffer.RowsInUse = iLine; // == rowsInUse
            aOutRedBuffer.ColumnsInUse = iCol; // == columnsInUse;
            aOutGreenBuffer.ColumnsInUse = iCol; // == columnsInUse;
            aOutBlueBuffer.ColumnsInUse = iCol; // == columnsInUse;

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();
        }

        /// <summary>
        /// Convenience overload that packs into the R, G and B buffers of a tuple.
        /// </summary>
        public static void SplitToCompactChannelsForSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            SplitToCompactChannelsForSIMDByte(aInBuffer, aOutBuffer.R, aOutBuffer.G, aOutBuffer.B);
        }

        /// <summary>split UInt32 bits into gray 8bit x 4 components</summary>
        /// <param name="aInBuffer"></param>
        /// <param name="aOutRedBuffer"></param>
        /// <param name="aOutGreenBuffer"></param>
        /// <param name="aOutBlueBuffer"></param>
        public unsafe static void SplitToCompactChannelsForSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutRedBuffer,
            ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            // Packs four consecutive pixels of one channel into a single 32-bit word in each
            // output buffer, with pixel k of each group landing in byte k. Each output row holds
            // ceil(ColumnsInUse / 4) words, and the output ColumnsInUse is that word count times
            // 4. Locking rules and clamping match SplitToChannels.
            if (aInBuffer.IsLocked)
            {
                throw new System.Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutRedBuffer.IsLocked)
            {
                throw new System.Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            if (aOutGreenBuffer.IsLocked)
            {
                throw new System.Exception("aOutGreenBuffer is locked in SplitToChannels()");
            }
            if (aOutBlueBuffer.IsLocked)
            {
                throw new System.Exception("aOutBlueBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();
            int srcStride = aInBuffer.Width;
            int outStride = aOutRedBuffer.Width;
            int iLine = 0;
            int iCol4 = 0;
            int rowsInUse = aInBuffer.RowsInUse;
            if (rowsInUse > aInBuffer.Height)
            {
                rowsInUse = aInBuffer.Height;
            }
            int columnsInUse = aInBuffer.ColumnsInUse;
            if (columnsInUse > aInBuffer.Width)
            {
                columnsInUse = aInBuffer.Width;
            }
            int bufferCompactedByteRowWidth = columnsInUse / 4;
            // assure that columnsInUse does not divide by 4
            for (; bufferCompactedByteRowWidth * 4 < columnsInUse; ++bufferCompactedByteRowWidth) ;

            //Initial pointers
            IntPtr srcData = aInBuffer.MemoryPtr;
            IntPtr redData = aOutRedBuffer.MemoryPtr;
            IntPtr greenData = aOutGreenBuffer.MemoryPtr;
            IntPtr blueData = aOutBlueBuffer.MemoryPtr;

            uint* srcPtr = (uint*)srcData.ToPointer();
            uint* redPtr = (uint*)redData.ToPointer();
            uint* greenPtr = (uint*)greenData.ToPointer();
            uint* bluePtr = (uint*)blueData.ToPointer();


            for (iLine = 0; iLine < rowsInUse; iLine++)
            {    //Navigating in lines
                for (iCol4 = 0; iCol4 < bufferCompactedByteRowWidth; iCol4++)
                {   //Navigating in columns
                    uint value;
                    uint r;
                    uint g;
                    uint b;

                    // Pixel 0: its bytes 0, 1 and 2 fill byte 0 of the b, g and r words.
                    value = srcPtr[srcStride * iLine + iCol4 * 4 + 0];
                    b = value & 0x000000ff;
                    g = (value >> 8) & 0x000000ff;
                    r = (value >> 16) & 0x000000ff;

                    // Pixel 1 fills byte 1; the masks and shifts move each source byte to bits
                    // 8-15.
                    value = srcPtr[srcStride * iLine + iCol4 * 4 + 1];
                    b |= (value & 0x000000ff) << 8;
                    g |= value & 0x0000ff00;
                    r |= (value >> 8) & 0x0000ff00;

                    // Pixel 2 fills byte 2, bits 16-23.
                    value = srcPtr[srcStride * iLine + iCol4 * 4 + 2];
                    b |= (value & 0x000000ff) << 16;
                    g |= (value << 8) & 0x00ff0000;
                    r |= value & 0x00ff0000;

                    // Pixel 3 fills byte 3, bits 24-31, which completes the four-sample word.
                    value = srcPtr[srcStride * iLine + iCol4 * 4 + 3];
                    b |= (value & 0x000000ff) << 24;
                    g |= (value << 16) & 0xff000000;
                    r |= (value << 8) & 0xff000000;

                    // Bits 16-23 of the source pixels go to the red output, bits 8-15 to green,
                    // and bits 0-7 to blue.
                    redPtr[outStride * iLine + iCol4] = r;
                    greenPtr[outStride * iLine + iCol4] = g;
                    bluePtr[outStride * iLine + iCol4] = b;
                }
            }

            aOutRedBuffer.RowsInUse = iLine; // == rowsInUse
            aOutGreenBuffer.RowsInUse = iLine; // == rowsInUse
            aOutBlueBuffer.RowsInUse = iLine; // == rowsInUse
            // Reports the padded pixel count, a multiple of 4, rather than the original
            // ColumnsInUse. With zero rows it is 0.
            aOutRedBuffer.ColumnsInUse = iCol4 * 4; // == columnsInUse;
            aOutGreenBuffer.ColumnsInUse = iCol4 * 4; // == columnsInUse;
            aOutBlueBuffer.ColumnsInUse = iCol4 * 4; // == columnsInUse;

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();
        }

        /// <summary>
        /// Uses the same four-per-word packing as SplitToCompactChannelsForSIMDByte, but only for
        /// bits 0-7 of each pixel, written to a single output buffer.
        /// </summary>
        public unsafe static void ExtractBlueChannelForSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked)
            {
                throw new System.Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutBuffer.IsLocked)
            {
                throw new System.Exception("aOutBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutBuffer.Lock();
            int srcStride = aInBuffer.Width;
            int outStride = aOutBuffer.Width;
            int iLine = 0;
            int iCol4 = 0;
            int rowsInUse = aInBuffer.RowsInUse;
            if (rowsInUse > aInBuffer.Height)
            {
                rowsInUse = aInBuffer.Height;
            }
            int columnsInUse = aInBuffer.ColumnsInUse;
            if (columnsInUse > aInBuffer.Width)
            {
                columnsInUse = aInBuffer.Width;
            }
            // Takes the ceiling of columns / 4 as in the three-channel version. Example: 10
            // columns give 3 words and ColumnsInUse 12.
            int bufferCompactedByteRowWidth = columnsInUse / 4;
            // assure that columnsInUse does not divide by 4
            for (; bufferCompactedByteRowWidth * 4 < columnsInUse; ++bufferCompactedByteRowWidth) ;

            //Initial pointers
            IntPtr srcData = aInBuffer.MemoryPtr;
            IntPtr outData = aOutBuffer.MemoryPtr;

            uint* srcPtr = (uint*)srcData.ToPointer();
            uint* outPtr = (uint*)outData.ToPointer();


            for (iLine = 0; iLine < rowsInUse; iLine++)
            {    //Navigating in lines
                for (iCol4 = 0; iCol4 < bufferCompactedByteRowWidth; iCol4++)
                {   //Navigating in columns
                    uint value;
                    uint br;

                    // Byte 0 of pixels 0..3 of the group goes to bytes 0..3 of the word.
                    value = srcPtr[srcStride * iLine + iCol4 * 4 + 0];
                    br = value & 0x000000ff;

                    value = srcPtr[srcStride * iLine + iCol4 * 4 + 1];
                    br |= (value & 0x000000ff) << 8;


                    value = srcPtr[srcStride * iLine + iCol4 * 4 + 2];
                    br |= (value & 0x000000ff) << 16;

                    value = srcPtr[srcStride * iLine + iCol4 * 4 + 3];
                    br |= (value & 0x000000ff) << 24;


                    outPtr[outStride * iLine + iCol4] = br;
                }
            }

            aOutBuffer.RowsInUse = iLine; // == rowsInUse
            aOutBuffer.ColumnsInUse = iCol4 * 4; // == columnsInUse;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }

        /// <summary>split UInt32 bits into gray 16bit x 2 components</summary>
        /// <param name="aInBuffer"></param>
        /// <param name="aOutRedBuffer"></param>
        /// <param name="aOutGreenBuffer"></param>
        /// <param name="aOutBlueBuffer"></param>
        public unsafe static void SplitToCompactChannelsForSIMDWord(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutRedBuffer,
            ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            // Packs two pixels per 32-bit word for each channel. Pixel 0 of a pair goes to bits
            // 0-7 and pixel 1 to bits 16-23, leaving bits 8-15 and 24-31 zero, so each 16-bit lane
            // holds a value from 0 to 255. Output rows hold ceil(columns / 2) words, and
            // ColumnsInUse becomes that count times 2.
            if (aInBuffer.IsLocked)
            {
                throw new System.Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutRedBuffer.IsLocked)
            {
                throw new System.Exception("aOutRedBuffer is locked in SplitToChannels()");
            }
            if (aOutGreenBuffer.IsLocked)
            {
                throw new System.Exception("aOutGreenBuffer is locked in SplitToChannels()");
            }
            if (aOutBlueBuffer.IsLocked)
            {
                throw new System.Exception("aOutBlueBuffer is locked in SplitToChannels()");
            }
            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();
            int srcStride = aInBuffer.Width;
            int outStride = aOutRedBuffer.Width;
            int iLine = 0;
            int iCol2 = 0;
            int rowsInUse = aInBuffer.RowsInUse;
            if (rowsInUse > aInBuffer.Height)
            {
                rowsInUse = aInBuffer.Height;
            }
            int columnsInUse = aInBuffer.ColumnsInUse;
            if (columnsInUse > aInBuffer.Width)
            {
                columnsInUse = aInBuffer.Width;
            }
            int bufferCompactedWordRowWidth = columnsInUse / 2;
            // assure that columnsInUse does not divide by 2
            for (; bufferCompactedWordRowWidth * 2 < columnsInUse; ++bufferCompactedWordRowWidth) ;

            //Initial pointers
            IntPtr srcData = aInBuffer.MemoryPtr;
            IntPtr redData = aOutRedBuffer.MemoryPtr;
            IntPtr greenData = aOutGreenBuffer.MemoryPtr;
            IntPtr blueData = aOutBlueBuffer.MemoryPtr;

            uint* srcPtr = (uint*)srcData.ToPointer();
            uint* redPtr = (uint*)redData.ToPointer();
            uint* greenPtr = (uint*)greenData.ToPointer();
            uint* bluePtr = (uint*)blueData.ToPointer();


            for (iLine = 0; iLine < rowsInUse; iLine++)
            {    //Navigating in lines
                for (iCol2 = 0; iCol2 < bufferCompactedWordRowWidth; iCol2++)
                {   //Navigating in columns
                    uint value;
                    uint r_words;
                    uint g_words;
                    uint b_words;

                    // First pixel of the pair: its channel bytes land in the low 16-bit lane.
                    value = srcPtr[srcStride * iLine + iCol2 * 2 + 0];
                    b_words = value & 0x000000ff;
                    g_words = (value >> 8) & 0x000000ff;
                    r_words = (value >> 16) & 0x000000ff;

                    // Second pixel: each channel byte moves to bits 16-23, the high lane.
                    value = srcPtr[srcStride * iLine + iCol2 * 2 + 1];
                    b_words |= (value << 16) & 0x00ff0000;
                    g_words |= (value << 8) & 0x00ff0000;
                    r_words |= value & 0x00ff0000;

                    // Bits 16-23 of the source pixels feed the red output, bits 8-15 green, and
                    // bits 0-7 blue.
                    redPtr[outStride * iLine + iCol2 * 1] = r_words;
                    greenPtr[outStride * iLine + iCol2 * 1] = g_words;
                    bluePtr[outStride * iLine + iCol2 * 1] = b_words;
                }
            }

            aOutRedBuffer.RowsInUse = iLine; // == rowsInUse
            aOutGreenBuffer.RowsInUse = iLine; // == rowsInUse
            aOutBlueBuffer.RowsInUse = iLine; // == rowsInUse
            aOutRedBuffer.ColumnsInUse = iCol2 * 2; // == columnsInUse;
            aOutGreenBuffer.ColumnsInUse = iCol2 * 2; // == columnsInUse;
            aOutBlueBuffer.ColumnsInUse = iCol2 * 2; // == columnsInUse;

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();
        }

        /// <summary>output contains only data in first byte</summary>
        /// <param name="aInBuffer"></param>
        /// <param name="aOutBuffer"></param>
        public unsafe static void UncompactChannelSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            // Reverses the four-per-word byte packing. Each input word is spread over four output
            // elements, with byte k going to element 4 * word + k and the other 24 bits zero.
            // Input ColumnsInUse is taken as a pixel count, so ceil(ColumnsInUse / 4) words are
            // read per row.
            if (aInBuffer.IsLocked)
            {
                throw new System.Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutBuffer.IsLocked)
            {
                throw new System.Exception("aOutRedBuffer is locked in SplitToChannels()");
            }

            aInBuffer.Lock();
            aOutBuffer.Lock();
            int srcStride = aInBuffer.Width;
            int outStride = aOutBuffer.Width;
            int iLine = 0;
            int iCol4 = 0;
            int rowsInUse = aInBuffer.RowsInUse;
            // Both clamps end at the allocated size: a count of Height or more becomes Height, and
            // the same holds for Width.
            if (rowsInUse > aInBuffer.Height - 1)
            {
                rowsInUse = aInBuffer.Height;
            }
            int columnsInUse = aInBuffer.ColumnsInUse;
            if (columnsInUse > aInBuffer.Width - 1)
            {
                columnsInUse = aInBuffer.Width;
            }
            int bufferCompactedByteRowWidth = columnsInUse / 4;
            // assure that columnsInUse does not divide by 4
            for (; bufferCompactedByteRowWidth * 4 < columnsInUse; ++bufferCompactedByteRowWidth) ;

            //Initial pointers
            IntPtr srcData = aInBuffer.MemoryPtr;
            IntPtr outData = aOutBuffer.MemoryPtr;

            uint* srcPtr = (uint*)srcData.ToPointer();
            uint* outPtr = (uint*)outData.ToPointer();


            for (iLine = 0; iLine < rowsInUse; iLine++)
            {    //Navigating in lines
                for (iCol4 = 0; iCol4 < bufferCompactedByteRowWidth; iCol4++)
                {   //Navigating in columns
                    uint value;
                    uint r;
                    uint g;
                    uint b;
                    uint br;

                    // The input index is the word number, because the input holds four samples per
                    // element.
                    value = srcPtr[srcStride * iLine + iCol4 * 1];
                    r = (value & 0xff000000) >> 24;
                    g = (value & 0x00ff0000) >> 16;
                    b = (value & 0x0000ff00) >> 8;
                    br = (value & 0x000000ff) >> 0;
                    // Byte 0 goes to the first of the four output pixels and byte 3 to the last,
                    // the order used when packing.
                    outPtr[outStride * iLine + iCol4 * 4 + 0] = br;
                    outPtr[outStride * iLine + iCol4 * 4 + 1] = b;
                    outPtr[outStride * iLine + iCol4 * 4 + 2] = g;
                    outPtr[outStride * iLine + iCol4 * 4 + 3] = r;
                }
            }

            aOutBuffer.RowsInUse = iLine; // == rowsInUse
            aOutBuffer.ColumnsInUse = iCol4 * 4; // == columnsInUse;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }

        /// <summary>output contains only data in first byte</summary>
        /// <param name="aInBuffer"></param>
        /// <param name="aOutBuffer"></param>
        public unsafe static void UncompactChannelSIMDWord(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            // Reverses the two-per-word packing. The low lane (bits 0-7) goes to output element 2
            // * word, and bits 16-23 go to element 2 * word + 1. Bits 8-15 and 24-31 are not
            // copied. Clamping and locking follow UncompactChannelSIMDByte.
            if (aInBuffer.IsLocked)
            {
                throw new System.Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutBuffer.IsLocked)
            {
                throw new System.Exception("aOutRedBuffer is locked in SplitToChannels()");
            }

            aInBuffer.Lock();
            aOutBuffer.Lock();
            int srcStride = aInBuffer.Width;
            int outStride = aOutBuffer.Width;
            int iLine = 0;
            int iCol2 = 0;
            int rowsInUse = aInBuffer.RowsInUse;
            if (rowsInUse > aInBuffer.Height - 1)
            {
                rowsInUse = aInBuffer.Height;
            }
            int columnsInUse = aInBuffer.ColumnsInUse;
            if (columnsInUse > aInBuffer.Width - 1)
            {
                columnsInUse = aInBuffer.Width;
            }
            // Reads ceil(ColumnsInUse / 2) input words per row. Example: 7 columns read 4 words,
            // and the output ColumnsInUse becomes 8.
            int bufferCompactedByteRowWidth = columnsInUse / 2;
            // assure that columnsInUse does not divide by 2
            for (; bufferCompactedByteRowWidth * 2 < columnsInUse; ++bufferCompactedByteRowWidth) ;

            //Initial pointers
            IntPtr srcData = aInBuffer.MemoryPtr;
            IntPtr outData = aOutBuffer.MemoryPtr;

            uint* srcPtr = (uint*)srcData.ToPointer();
            uint* outPtr = (uint*)outData.ToPointer();


            for (iLine = 0; iLine < rowsInUse; iLine++)
            {    //Navigating in lines
                for (iCol2 = 0; iCol2 < bufferCompactedByteRowWidth; iCol2++)
                {   //Navigating in columns
                    uint value;
                    uint r;
                    uint b;

                    value = srcPtr[srcStride * iLine + iCol2 * 1];
                    r = (value & 0x00ff0000) >> 16;
                    b = (value & 0x000000ff) >> 0;
                    outPtr[outStride * iLine + iCol2 * 2 + 0] = b;
                    outPtr[outStride * iLine + iCol2 * 2 + 1] = r;
                }
            }

            aOutBuffer.RowsInUse = iLine; // == rowsInUse
            aOutBuffer.ColumnsInUse = iCol2 * 2; // == columnsInUse;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }

        /// <summary>convert 2 x 16 bit input data to 2 x byte streaming output (no padding here!)</summary>
        /// <param name="aInBuffer"></param>
        /// <param name="aOutBuffer"></param>
        public unsafe static void ConvertChannelSIMDWordToByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            // Converts two-lane word data into four bytes per word. Two consecutive source words,
            // each holding samples in bits 0-7 and 16-23, become one output word with the four
            // samples in bytes 0..3. The same buffer may be passed as both input and output.
            if (aInBuffer.IsLocked)
            {
                throw new System.Exception("aBuffer is locked in SplitToChannels()");
            }
            if (aOutBuffer.IsLocked)
            {
                throw new System.Exception("aOutRedBuffer is locked in SplitToChannels()");
            }

            aInBuffer.Lock();
            // The output is locked and unlocked only when it is a different object, so an in-place
            // call does not lock the same buffer twice.
            if (aInBuffer != aOutBuffer) aOutBuffer.Lock();
            int srcStride = aInBuffer.Width;
            int outStride = aOutBuffer.Width;
            int rowsInUse = aInBuffer.RowsInUse;
            if (rowsInUse > aInBuffer.Height - 1)
            {
                rowsInUse = aInBuffer.Height;
            }
            int columnsInUse = aInBuffer.ColumnsInUse;
            if (columnsInUse > aInBuffer.Width - 1)
            {
                columnsInUse = aInBuffer.Width;
            }
            int bufferCompactedWordRowWidth = columnsInUse / 2;
            // assure that columnsInUse does not divide by 2
            for (; bufferCompactedWordRowWidth * 2 < columnsInUse; ++bufferCompactedWordRowWidth) ;

            //Initial pointers
            IntPtr srcData = aInBuffer.MemoryPtr;
            IntPtr outData = aOutBuffer.MemoryPtr;

            UInt32* srcPtr = (UInt32*)srcData.ToPointer();
            UInt32* outPtr = (UInt32*)outData.ToPointer();



            int iRowSrc;
            int iRowOut;


            // When working in place, output word k of a row is written only after source words 2k
            // and 2k+1 have been read. Every later read in that row is at 2k+2 or beyond, so no
            // unread source word is overwritten when both sides share one pitch.
            for (iRowSrc = 0, iRowOut = 0; iRowOut < rowsInUse; ++iRowOut, iRowSrc = iRowSrc + 1)
            {    //Navigating in lines
                // The loop runs ceil(ColumnsInUse / 2) times per row and consumes two source words
                // on each pass.
                for (int iColOut = 0, iColSrc = 0;
                     iColOut < bufferCompactedWordRowWidth;
                     ++iColOut,
                     iColSrc = iColSrc + 2)
                {   //Navigating in columns
                    UInt32 lValue1;
                    UInt32 lValue2;

                    UInt32 r;
                    UInt32 g;
                    UInt32 b;
                    UInt32 br;

                    lValue1 = srcPtr[srcStride * iRowSrc + iColSrc];
                    lValue2 = srcPtr[srcStride * iRowSrc + iColSrc + 1];

                    // The result is laid out as: lValue1 bits 0-7 to byte 0, lValue1 bits 16-23 to
                    // byte 1, lValue2 bits 0-7 to byte 2, and lValue2 bits 16-23 to byte 3.
                    r = ((lValue2 & 0x00ff0000) >> 16); r <<= 24;
                    g = ((lValue2 & 0x000000ff)); g <<= 16;
                    b = ((lValue1 & 0x00ff0000) >> 16); b <<= 8;
                    br = ((lValue1 & 0x000000ff));
                    outPtr[outStride * iRowOut + iColOut] = (br | b | g | r);
                }
            }
            aOutBuffer.RowsInUse = iRowOut; // == rowsInUse
            // Reports the column count rounded up to an even number.
            aOutBuffer.ColumnsInUse = bufferCompactedWordRowWidth * 2; // == columnsInUse;

            aInBuffer.Unlock();
            if (aInBuffer != aOutBuffer) aOutBuffer.Unlock();
        }

        /// <summary>Save Whitebalance for test</summary>
        /// <param name="aWhiteBalBuffer">Buffer for the lut of the white balance</param>
        public static void SaveWhtBalLUT(ExclusiveNativeBuffer aWhiteBalBuffer, string Globals_pathDebugLog, string whiteBalLUTFilename)
        {
            // Writes the white-balance table as a BMP into the given debug folder. Any exception
            // during conversion or saving is caught and shown in a message box instead of being
            // passed on.
            try
            {
                //save the image
                Bitmap btm = aWhiteBalBuffer.ToBitmap(false, null, null);
                btm.Save(System.IO.Path.Combine(Globals_pathDebugLog, whiteBalLUTFilename), System.Drawing.Imaging.ImageFormat.Bmp);
                btm.Dispose();
            }
            catch
            {
                MessageBox.Show("Debug Image " + Globals_pathDebugLog + whiteBalLUTFilename + " could not be generated");
            }
        }

        /// <summary>
        /// Picks the saver that matches the tuple's type; null or any other tuple type saves
        /// nothing. The gray-plus-RGB type is tested first: if it is also an RGB tuple, testing RGB
        /// first would match it and skip the Gray channel.
        /// </summary>
        public static void SaveMultichannelColorBuffers(IExclusiveNativeBufferTuple aBuffer, string aPath, string aFormatFileName)
        {
            if (aBuffer != null)
            {
                if (aBuffer is ExclusiveNativeBufferGrRGBTuple)
                {
                    SaveGrRGBBuffers((ExclusiveNativeBufferGrRGBTuple)aBuffer, aPath, aFormatFileName);
                }
                else if (aBuffer is ExclusiveNativeBufferRGBTuple)
                {
                    SaveRGBBuffers((ExclusiveNativeBufferRGBTuple)aBuffer, aPath, aFormatFileName);
                }
            }
        }

        /// <summary>
        /// aFormatFileName is a composite format whose {0} receives the channel name. Example:
        /// 'ref_{0}.bmp' yields ref_Red.bmp, ref_Green.bmp and ref_Blue.bmp.
        /// </summary>
        public static void SaveRGBBuffers(ExclusiveNativeBufferRGBTuple aBuffer, string aPath, string aFormatFileName)
        {
            //Save Red
            SaveBuffer(aBuffer.R, aPath, string.Format(aFormatFileName, "Red"));

            //Save Green
            SaveBuffer(aBuffer.G, aPath, string.Format(aFormatFileName, "Green"));

            //Save Blue
            SaveBuffer(aBuffer.B, aPath, string.Format(aFormatFileName, "Blue"));
        }

        /// <summary>
        /// Uses the same naming as SaveRGBBuffers plus a fourth file for the Gray buffer; the RGB
        /// channels are reached through the ExclusiveNativeBufferRGBTuple cast.
        /// </summary>
        public static void SaveGrRGBBuffers(ExclusiveNativeBufferGrRGBTuple aBuffer, string aPath, string aFormatFileName)
        {
            //Save Red
            SaveBuffer(((ExclusiveNativeBufferRGBTuple)aBuffer).R, aPath, string.Format(aFormatFileName, "Red"));

            //Save Green
            SaveBuffer(((ExclusiveNativeBufferRGBTuple)aBuffer).G, aPath, string.Format(aFormatFileName, "Green"));

            //Save Blue
            SaveBuffer(((ExclusiveNativeBufferRGBTuple)aBuffer).B, aPath, string.Format(aFormatFileName, "Blue"));

            //Save Gray
            SaveBuffer(aBuffer.Gray, aPath, string.Format(aFormatFileName, "Gray"));
        }

        /// <summary>
        /// A variant that takes an explicit file name for each channel instead of a format string.
        /// </summary>
        public static void SaveRGBBuffers(ExclusiveNativeBufferRGBTuple aBuffer, string aPath, string aRFileName, 
            string aGFileName, string aBFileName)
        {
            //Save Red
            SaveBuffer(aBuffer.R, aPath, aRFileName);

            //Save Green
            SaveBuffer(aBuffer.G, aPath, aGFileName);

            //Save Blue
            SaveBuffer(aBuffer.B, aPath, aBFileName);
        }

        /// <summary>
        /// Saves a BMP produced by ToBitmapCR with the given column and row counts. A buffer that
        /// is null or reports zero rows or columns is skipped silently. The format is always BMP,
        /// whatever extension the file name has.
        /// </summary>
        public static void SaveBufferCR(ExclusiveNativeBuffer aBuffer, string aPath, string aFileName, int columnsInUse, int rowsInUse)
        {
            if ((aBuffer != null) && (aBuffer.RowsInUse > 0) && (aBuffer.ColumnsInUse > 0))
            {
                Bitmap btm = aBuffer.ToBitmapCR(columnsInUse, rowsInUse, null, null);
                btm.Save(System.IO.Path.Combine(aPath, aFileName), System.Drawing.Imaging.ImageFormat.Bmp);
                btm.Dispose();
            }
        }

        /// <summary>
        /// Saves the buffer as a BMP, optionally limited to a row range that is passed to ToBitmap.
        /// A null or empty buffer produces no file and no error.
        /// </summary>
        public static void SaveBuffer(ExclusiveNativeBuffer aBuffer, string aPath, string aFileName, int? fromLine = null, int? toLinePlus1 = null)
        {
            if ((aBuffer != null) && (aBuffer.RowsInUse > 0) && (aBuffer.ColumnsInUse > 0))
            {
                Bitmap btm = aBuffer.ToBitmap(false, fromLine, toLinePlus1);
                btm.Save(System.IO.Path.Combine(aPath, aFileName), System.Drawing.Imaging.ImageFormat.Bmp);
                btm.Dispose();
            }
        }

        /// <summary>
        /// Formats numberOfEntries 32-bit integers from aSource, starting at element firstEntry,
        /// one per line as index and value, for example '007: 123'. Returns null when the pointer
        /// is zero or the count is not positive.
        /// </summary>
        public static unsafe StringBuilder CreateInt32Text(System.IntPtr aSource, int firstEntry, int numberOfEntries)
        {
            StringBuilder text = null;

            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                text = new StringBuilder();
                // Pointer arithmetic on int* advances in elements, so firstEntry counts integers,
                // not bytes.
                int* src = (int*)aSource + firstEntry;
                // The index printed is the absolute entry number, so a dump starting at firstEntry
                // 5 begins with '005:'.
                for (int i = firstEntry; i < firstEntry + numberOfEntries; i++)
                {
                    int value = *src;
                    // {0:000} pads the index to at least three digits; indexes of 1000 or more
                    // print in full.
                    string line = string.Format("{0:000}: {1}", i, value);
                    text.AppendLine(line);
                    src++;
                }
            }

            return text;
        }

        /// <summary>
        /// Byte version of CreateInt32Text, where the values are also zero-padded to three digits,
        /// for example '012: 007'. Returns null for a zero pointer or a count that is not positive.
        /// </summary>
        public static unsafe StringBuilder CreateByteText(System.IntPtr aSource, int firstEntry, int numberOfEntries)
        {
            StringBuilder text = null;

            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                text = new StringBuilder();
                byte* src = (byte*)aSource + firstEntry;
                for (int i = firstEntry; i < firstEntry + numberOfEntries; i++)
                {
                    int value = *src;
                    string line = string.Format("{0:000}: {1:000}", i, value);
                    text.AppendLine(line);
                    src++;
                }
            }

            return text;
        }

        /// <summary>
        /// Writes the output of CreateByteText to a file. The same guard as in CreateByteText comes
        /// first, so the text is never null here.
        /// </summary>
        public static void SaveByteArray(System.IntPtr aSource, string aPath, string aFileName, int firstEntry, int numberOfEntries)
        {
            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                var fullPath = System.IO.Path.Combine(aPath, aFileName);
                StringBuilder text = CreateByteText(aSource, firstEntry, numberOfEntries);
                System.IO.File.WriteAllText(fullPath, text.ToString());
            }
        }

        /// <summary>
        /// Writes the output of CreateInt32Text to a file, behind the same guard, so the text is
        /// never null.
        /// </summary>
        public static void SaveInt32Array(System.IntPtr aSource, string aPath, string aFileName, int firstEntry, int numberOfEntries)
        {
            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                var fullPath = System.IO.Path.Combine(aPath, aFileName);
                StringBuilder text = CreateInt32Text(aSource, firstEntry, numberOfEntries);
                System.IO.File.WriteAllText(fullPath, text.ToString());
            }
        }

        /// <summary>
        /// Dumps 16-bit units as numbers, one per line. firstEntry counts 16-bit units because the
        /// offset is applied to a ushort pointer. Nothing is written for a zero pointer or a count
        /// that is not positive.
        /// </summary>
        public static unsafe void SaveCharArray(System.IntPtr aSource, string aPath, string aFileName, int firstEntry, int numberOfEntries)
        {
            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                var fullPath = System.IO.Path.Combine(aPath, aFileName);
                StringBuilder text = new StringBuilder();
                char* src = (char*)((ushort*)aSource + firstEntry);
                for (int i = firstEntry; i < firstEntry + numberOfEntries; i++)
                {
                    int value = *src;
                    string line = string.Format("{0:000}: {1:000}", i, value);
                    text.AppendLine(line);
                    src++;
                }
                System.IO.File.WriteAllText(fullPath, text.ToString());
            }
        }

        /// <summary>
        /// Saves the bitmap from AsGrayscaleToBitmap as a BMP; unlike SaveBuffer, it does not check
        /// for a null or empty buffer.
        /// </summary>
        public static void SaveBufferAsGrayscaleByte(ExclusiveNativeBuffer aBuffer, string aPath, string aFileName)
        {
            Bitmap btm = aBuffer.AsGrayscaleToBitmap(false);
            btm.Save(System.IO.Path.Combine(aPath, aFileName), System.Drawing.Imaging.ImageFormat.Bmp);
            btm.Dispose();
        }

        /// <summary>
        /// Combines three channel buffers with CreateBitmapFromChannels, sized by the red buffer,
        /// and saves the result as a BMP. The temporary bitmap is disposed afterwards.
        /// </summary>
        public static void SaveChannels(ExclusiveNativeBuffer aRedBuffer, ExclusiveNativeBuffer aGreenBuffer, ExclusiveNativeBuffer aBlueBuffer,
            int aScaleFactor, string aPath, string aFileName)
        {
            Bitmap btm = CreateBitmapFromChannels(aRedBuffer.ColumnsInUse, aRedBuffer.RowsInUse, 0, aRedBuffer, aGreenBuffer, aBlueBuffer, aScaleFactor);
            btm.Save(System.IO.Path.Combine(aPath, aFileName), System.Drawing.Imaging.ImageFormat.Bmp);
            btm.Dispose();
        }

        /// <summary>
        /// Saves the three live-average channels one by one and as a combined image, all from one
        /// file-name pattern.
        /// </summary>
        public static void SaveLiveAverages(string aPath, int aRegX, int aRegY, ExclusiveNativeBuffer aRedBuffer, ExclusiveNativeBuffer aGreenBuffer, ExclusiveNativeBuffer aBlueBuffer,
            int aScaleFactor)
        {
            // The pattern keeps {0} for the channel name and embeds the offsets, the red buffer's
            // size and the six-digit UTC time of day, giving names like
            // live_Red_SX10_SY20_NX1024_NY512_ followed by that time and .bmp.
            string format = "live_{0}" +
                "_SX" + aRegX.ToString() +
                "_SY" + aRegY.ToString() +
                "_NX" + aRedBuffer.ColumnsInUse.ToString() +
                "_NY" + aRedBuffer.RowsInUse.ToString() +
                "_" + DateTime.UtcNow.ToString("HHmmss") + ".bmp";
            // Each SaveBuffer call silently skips an empty channel, but the combined save below
            // needs all three buffers to exist.
            SaveBuffer(aRedBuffer, aPath, string.Format(format, "Red"));
            SaveBuffer(aGreenBuffer, aPath, string.Format(format, "Green"));
            SaveBuffer(aBlueBuffer, aPath, string.Format(format, "Blue"));

            //combined
            SaveChannels(aRedBuffer, aGreenBuffer, aBlueBuffer, aScaleFactor, aPath, string.Format(format, "Combined"));
        }

        /// <summary>
        /// This overload unpacks the average and min/max tuples into separate channel buffers. The
        /// min and max arguments are interleaved per channel (min red, max red, min green, and so
        /// on) to match the parameter order of the overload below.
        /// </summary>
        public static string EmergencySaveImages(
            int aRepeatCounterTotal, //repeat number in oversize mode
            long aProcessedLines, // counter number for lines downloaded
            bool aIsFineInspection, // true - img from aDefectBuffer will be saved in grayscale
            int aRegX, // x value
            int aRegY, // y value
            int aScaleFactor, // normalize
            ExclusiveNativeBuffer aReferenceBuffer, // Reference buffer
            ExclusiveNativeBuffer aDefectBuffer, // Defect buffer
            ExclusiveNativeSnapshootBuffer aLiveBuffer, // Live buffer
            ExclusiveNativeBufferRGBTuple aLiveAverageBuffer, // average buffer
            ExclusiveNativeBufferRGBTuple aMinRefBuffer, // min and max ref. buffers
            ExclusiveNativeBufferRGBTuple aMaxRefBuffer,
            ExclusiveNativeBuffer aInspectionZonesBuffer, // inspection zones buffer
            ExclusiveNativeBuffer aCannyFeatureBuffer, // Canny buffer
            bool aIsRunCoarseInspection, // run coarse
            bool aIsRunFineInspection) // run fine
        {
            return EmergencySaveImages(
                aRepeatCounterTotal,
                aProcessedLines,
                aIsFineInspection,
                aRegX,
                aRegY,
                aScaleFactor,
                aReferenceBuffer,
                aDefectBuffer,
                aLiveBuffer,
                aLiveAverageBuffer.R,
                aLiveAverageBuffer.G,
                aLiveAverageBuffer.B,
                aMinRefBuffer.R,
                aMaxRefBuffer.R,
                aMinRefBuffer.G,
                aMaxRefBuffer.G,
                aMinRefBuffer.B,
                aMaxRefBuffer.B,
                aInspectionZonesBuffer,
                aCannyFeatureBuffer,
                aIsRunCoarseInspection,
                aIsRunFineInspection);
        }

        /// <summary>
        /// Writes a full diagnostic set of buffers as BMP files, plus an Info.txt with counters,
        /// into a new folder under nqDirectory.pathDebug, and returns that folder's full path. File
        /// names come from nqFile. Buffers passed to SaveBuffer may be null or empty and are then
        /// skipped. The combined saves and the grayscale defect save need real buffers.
        /// </summary>
        public static string EmergencySaveImages(
            int aRepeatCounterTotal,
            long aProcessedLines,
            bool aIsFineInspection,
            int aRegX,
            int aRegY,
            int aScaleFactor,
            ExclusiveNativeBuffer aReferenceBuffer,
            ExclusiveNativeBuffer aDefectBuffer,
            ExclusiveNativeSnapshootBuffer aLiveBuffer,
            ExclusiveNativeBuffer aLiveAverageRedBuffer,
            ExclusiveNativeBuffer aLiveAverageGreenBuffer,
            ExclusiveNativeBuffer aLiveAverageBlueBuffer,
            ExclusiveNativeBuffer aMinRefRedBuffer,
            ExclusiveNativeBuffer aMaxRefRedBuffer,
            ExclusiveNativeBuffer aMinRefGreenBuffer,
            ExclusiveNativeBuffer aMaxRefGreenBuffer,
            ExclusiveNativeBuffer aMinRefBlueBuffer,
            ExclusiveNativeBuffer aMaxRefBlueBuffer,
            ExclusiveNativeBuffer aInspectionZonesBuffer,
            ExclusiveNativeBuffer aCannyFeatureBuffer,
            bool aIsRunCoarseInspection,
            bool aIsRunFineInspection)
        {
            // Create path
            DateTime date = DateTime.UtcNow;
            // The folder is named from the UTC time in the format yyyyMMdd-HHmmss.
            string s_date = date.ToString("yyyyMMdd-HHmmss");
            string basePath = System.IO.Path.Combine(nqDirectory.pathDebug, s_date);
            string path = basePath;
            int counter = 1;
            // If that folder exists, a counter is appended directly (name1, name2, ...) until an
            // unused name is found, so repeated saves within one second get separate folders.
            while (System.IO.Directory.Exists(path))
            {
                path = String.Format("{0}{1}", basePath, counter);
                ++counter;
            }

            // CreateDirectory returns the folder's information, and its FullName makes the
            // returned path absolute.
            path = System.IO.Directory.CreateDirectory(path).FullName;

            SaveBuffer(aReferenceBuffer, path, nqFile.ReferenceFileName);
            // For fine inspection the defect buffer goes through the grayscale renderer; otherwise
            // it goes through SaveBuffer like the others.
            if (aIsFineInspection)
            {
                SaveBufferAsGrayscaleByte(aDefectBuffer, path, nqFile.DefectFileName); // Grayscale version of Defect Buffer
            }
            else
            {
                SaveBuffer(aDefectBuffer, path, nqFile.DefectFileName);
            }
            SaveBuffer(aLiveBuffer, path, nqFile.LiveFileName);
            SaveLiveAverages(path, aRegX, aRegY, aLiveAverageRedBuffer, aLiveAverageGreenBuffer, aLiveAverageBlueBuffer, aScaleFactor);

            SaveBuffer(aMinRefRedBuffer, path, nqFile.MinRedFileName);
            SaveBuffer(aMinRefGreenBuffer, path, nqFile.MinGreenFileName);
            SaveBuffer(aMinRefBlueBuffer, path, nqFile.MinBlueFileName);
            SaveBuffer(aMaxRefRedBuffer, path, nqFile.MaxRedFileName);
            SaveBuffer(aMaxRefGreenBuffer, path, nqFile.MaxGreenFileName);
            SaveBuffer(aMaxRefBlueBuffer, path, nqFile.MaxBlueFileName);
            SaveChannels(aMinRefRedBuffer, aMinRefGreenBuffer, aMinRefBlueBuffer, aScaleFactor, path, nqFile.MinCombinedFileName);
            SaveChannels(aMaxRefRedBuffer, aMaxRefGreenBuffer, aMaxRefBlueBuffer, aScaleFactor, path, nqFile.MaxCombinedFileName);

            // The file name for the inspection zones depends on which of coarse and fine
            // inspection ran.
            SaveBuffer(aInspectionZonesBuffer, path, nqFile.GetInspectionZonesFileName(aIsRunCoarseInspection, aIsRunFineInspection)); // depends on the inspection type

            // save also the feature map for Canny
            if (aCannyFeatureBuffer != null)
            {
                SaveBuffer(aCannyFeatureBuffer, path, nqFile.HRInspectionFeatureMapFileName);
            }

            //Save text for debug
            var sw = new StreamWriter(new FileStream(Path.Combine(path, "Info.txt"), FileMode.Create));
            // Info.txt records the live buffer's TopLine, NextLine and used size together with the
            // repeat and line counters, so the saved images can be matched to the acquisition
            // state.
            sw.WriteLine("Info.txt");
            sw.WriteLine("aRepeatCounterTotal=" + aRepeatCounterTotal);
            sw.WriteLine("aLiveBuffer.TopLine=" + ((ExclusiveNativeBuffer)aLiveBuffer).TopLine);
            sw.WriteLine("aLiveBuffer.NextLine=" + aLiveBuffer.NextLine);
            sw.WriteLine("aLiveBuffer.RowsInUse=" + ((ExclusiveNativeBuffer)aLiveBuffer).RowsInUse);
            sw.WriteLine("aLiveBuffer.ColumnsInUse=" + ((ExclusiveNativeBuffer)aLiveBuffer).ColumnsInUse);
            sw.WriteLine("aRegX=" + aRegX + ", aRegY" + aRegY);
            sw.WriteLine("aProcessedLines=" + aProcessedLines);
            // Closing the writer flushes the text and releases the file.
            sw.Close();
            return path;
        }

        /// <summary>
        /// Loads a raw file of 4-byte values into a new buffer of aRowWidth columns using Win32
        /// file calls. The row count is the file size divided by the row length, rounded down, so a
        /// trailing partial row is not read. Example: width 1024 gives 4096-byte rows, so a
        /// 4,200,000-byte file gives 1025 rows and leaves 1600 bytes unread. The caller owns the
        /// returned buffer.
        /// </summary>
        public unsafe static ExclusiveNativeBuffer FromFile(string aFileName, int aRowWidth)
        {
            TubeInterop.Kernel32.OFSTRUCT ofs;
            var handle = TubeInterop.Kernel32.OpenFile(aFileName, out ofs, TubeInterop.Kernel32.OpenFileStyle.Read);
            Int64 lSize;
            TubeInterop.Kernel32.GetFileSizeEx(handle, out lSize);
            var fileSize = (int)lSize;
            int width = aRowWidth;
            int rowLength = width * sizeof(float);
            int rows = fileSize / rowLength;
            ExclusiveNativeBuffer buffer = new ExclusiveNativeBuffer(0, width, rows, false);
            buffer.Lock();
            uint dwNumRead;
            // A single ReadFile call fills the locked buffer with rows * rowLength bytes.
            TubeInterop.Kernel32.ReadFile(handle, buffer.MemoryPtr, (uint)(rowLength * rows), out dwNumRead, (IntPtr)0);
            buffer.Unlock();
            TubeInterop.Kernel32.CloseHandle(new IntPtr(handle));
            // The whole allocation is marked as in use, because the read covered every row.
            buffer.RowsInUse = buffer.Height;
            buffer.ColumnsInUse = buffer.Width;
            return buffer;
        }

        /// <summary>
        /// Loads a raw file with FromFile and renders it as a bitmap. The using block disposes the
        /// native buffer once the bitmap has been created.
        /// </summary>
        public static Bitmap BitmapFromFile(string aFileName, int aRowsInUse, int aRowWidth)
        {
            using (var buffer = FromFile(aFileName, aRowWidth))
            {
                // RowsInUse is overridden before rendering, so ToBitmap sees only aRowsInUse rows.
                buffer.RowsInUse = aRowsInUse;
                return buffer.ToBitmap(false, null, null);
            }
        }
    }
}
