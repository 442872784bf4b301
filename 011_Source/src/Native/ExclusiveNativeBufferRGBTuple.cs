/*
 * Holds three equally sized native buffers for red, green and blue and passes lock, unlock, in-use
 * sizing and disposal to each in R, G, B order, taking lock state and in-use size from R. Static
 * helpers read these buffers either as four 8-bit samples packed in each 32-bit word or as one
 * 32-bit value per pixel, and write 32-bit RGB bitmaps or, in one case, a gray buffer. Signed-byte
 * variants shift every sample by 128 before use. Each helper locks its sources itself and unlocks
 * them before returning, and those producing bitmaps hold the bitmap's bits locked around the
 * writes.
 */
using System;

namespace Native
{
using System.Drawing;
using System.Drawing.Imaging;

    public class ExclusiveNativeBufferRGBTuple : IDisposable, Native.IExclusiveNativeBufferTuple
    {
        /// <summary>
        /// The three channels are created with identical number, width and height, which the
        /// helpers rely on when they index green and blue with red's stride.
        /// </summary>
        public ExclusiveNativeBuffer R;
        public ExclusiveNativeBuffer G;
        public ExclusiveNativeBuffer B;

        public bool IsLocked
        {
            get
            {
                // Only red's state is reported; Lock and Unlock change all three together.
                return R.IsLocked;
            }
        }

        public virtual int ColumnsInUse
        {
            get
            {
                return this.R.ColumnsInUse;
            }
            set
            {
                // The chained assignment gives all three channels the same in-use width, while the
                // getter reads red.
                this.R.ColumnsInUse = this.G.ColumnsInUse = this.B.ColumnsInUse = value;
              }
        }

        public virtual int RowsInUse
        {
            get
            {
                return this.R.RowsInUse;
            }
            set
            {
                // Same rule for height: all three channels get the value, and red is read back.
                this.R.RowsInUse = this.G.RowsInUse = this.B.RowsInUse = value;
            }
        }

        public ExclusiveNativeBufferRGBTuple(int aNumber, int aWidth, int aHeight)
        {
            this.R = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight, false);
            this.G = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight, false);
            this.B = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight, false);
        }

        #region Memory Methods
        public virtual void Lock()
        {
            // Locking and unlocking go in R, G, B order.
            this.R.Lock();
            this.G.Lock();
            this.B.Lock();
        }

        public virtual void Unlock()
        {
            this.R.Unlock();
            this.G.Unlock();
            this.B.Unlock();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Channels are released only on explicit disposal; the finalizer passes false and
            // frees nothing here.
            if (disposing)
            {
                AuxiliaryFunctions.Termination.SafeDispose(ref R);
                AuxiliaryFunctions.Termination.SafeDispose(ref G);
                AuxiliaryFunctions.Termination.SafeDispose(ref B);
            }

        }
#pragma warning disable 0465
        ~ExclusiveNativeBufferRGBTuple()
        {
            Dispose(false);
        }
#pragma warning restore 0465
        #endregion

        #region Bitmap Methods
        /// <summary>
        /// Convert the bytes of the signal buffers to a bitmap. Assumes the buffer is unlocked at start
        /// </summary>
        public Bitmap AsGrayscaleToBitmap(bool aUseSignedBytes = false)
        {
            // Uses the whole in-use area from the left edge, with scale factor 1.
            return this.AsGrayscaleToBitmap(this.ColumnsInUse, this.RowsInUse, 0, 1, aUseSignedBytes);
        }
        public Bitmap AsGrayscaleToBitmap(int aDestWidth,
                                          int aDestHeight,
                                          int aSrcLeftBound,
                                          int aScaleFactor,
                                          bool aUseSignedBytes = false)
        {
            // Unsigned samples go straight into the pixel fields, while signed samples are first
            // shifted by 128, so a zero sample becomes 128.
            if (!aUseSignedBytes)
            {
                return CreateBitmapFromChannelsUnsignedByte(aDestWidth,
                                                              aDestHeight,
                                                              aSrcLeftBound,
                                                              this.R,
                                                              this.G,
                                                              this.B,
                                                              aScaleFactor);
            }
            else
            {
                return CreateBitmapFromChannelsSignedByte(aDestWidth,
                                                            aDestHeight,
                                                            aSrcLeftBound,
                                                            this.R,
                                                            this.G,
                                                            this.B,
                                                            aScaleFactor);
            }
        }

        /// <summary>
        /// Routes to the unsigned-byte conversion over the tuple's whole in-use area, with left
        /// bound 0.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(ExclusiveNativeBufferRGBTuple aSrc,
                                                          int aScaleFactor)
        {
            return CreateBitmapFromChannelsUnsignedByte(aSrc.ColumnsInUse,
                                          aSrc.RowsInUse,
                                          0,
                                          aSrc.R,
                                          aSrc.G,
                                          aSrc.B,
                                          aScaleFactor);
        }

        /// <summary>
        /// Same routing with a caller-chosen bitmap size; aSrcLeftBound counts 32-bit source words,
        /// four pixels each.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(int aDestWidth,
                                                          int aDestHeight,
                                                          int aSrcLeftBound,
                                                          ExclusiveNativeBufferRGBTuple aSrc,
                                                          int aScaleFactor)
        {
            return CreateBitmapFromChannelsUnsignedByte(aDestWidth,
                                          aDestHeight,
                                          aSrcLeftBound,
                                          aSrc.R,
                                          aSrc.G,
                                          aSrc.B,
                                          aScaleFactor);
        }

        public static unsafe Bitmap CreateBitmapFromChannelsUnsignedByte(int aDestWidth,
                                                                         int aDestHeight,
                                                                         int aSrcLeftBound,
                                                                         ExclusiveNativeBuffer aSrcRedBuffer,
                                                                         ExclusiveNativeBuffer aSrcGreenBuffer,
                                                                         ExclusiveNativeBuffer aSrcBlueBuffer,
                                                                         int aScaleFactor)
        {
            // Pixels are 32-bit words with red in bits 16 to 23, green in 8 to 15 and blue in 0 to
            // 7.
            Bitmap lBitmap = new Bitmap(aDestWidth, aDestHeight, PixelFormat.Format32bppRgb);
            System.Drawing.Rectangle lRect = new System.Drawing.Rectangle(0, 0, aDestWidth, aDestHeight);
            BitmapData lBmpData = lBitmap.LockBits(lRect, ImageLockMode.ReadWrite, lBitmap.PixelFormat);

            aSrcRedBuffer.Lock();
            aSrcGreenBuffer.Lock();
            aSrcBlueBuffer.Lock();

            IntPtr lSrcR = aSrcRedBuffer.MemoryPtr;
            IntPtr lSrcG = aSrcGreenBuffer.MemoryPtr;
            IntPtr lSrcB = aSrcBlueBuffer.MemoryPtr;
            IntPtr Scan0 = lBmpData.Scan0;
            // Strides become counts of 32-bit words: one pixel per destination word, four byte
            // pixels per source word.
            int lStrideDst = lBmpData.Stride / 4;
            int lStrideSrc = aSrcRedBuffer.Stride / 4;
            uint* lScan0 = (uint*)Scan0.ToPointer();
            uint* lSrcREnd = (uint*)lSrcR.ToPointer();
            uint* lSrcGEnd = (uint*)lSrcG.ToPointer();
            uint* lSrcBEnd = (uint*)lSrcB.ToPointer();
            // Rows run to the smaller of the bitmap height and red's RowsInUse.
            for (int row = 0; row < Math.Min(aDestHeight, aSrcRedBuffer.RowsInUse); ++row)
            {
                int lSrcCntr = lStrideSrc * row + aSrcLeftBound;
                int lDestCntr = lStrideDst * row;
                // Only whole groups of four that fit both limits are converted. With ColumnsInUse
                // 10 and width 16 the limit is 10, so groups start at 0 and 4, and bitmap columns
                // 8 to 15 stay as the new bitmap holds them.
                for (int col = 0; col + 4 <= Math.Min(aDestWidth, aSrcRedBuffer.ColumnsInUse); col += 4)
                {
                    uint lR = lSrcREnd[lSrcCntr];
                    uint lR3 = lR & 0xFF000000;
                    uint lR2 = lR & 0x00FF0000;
                    uint lR1 = lR & 0x0000FF00;
                    uint lR0 = lR & 0x000000FF;
                    uint lG = lSrcGEnd[lSrcCntr];
                    uint lG3 = lG & 0xFF000000;
                    uint lG2 = lG & 0x00FF0000;
                    uint lG1 = lG & 0x0000FF00;
                    uint lG0 = lG & 0x000000FF;
                    uint lB = lSrcBEnd[lSrcCntr];
                    uint lB3 = (lB & 0xFF000000) >> 24;
                    uint lB2 = (lB & 0x00FF0000) >> 16;
                    uint lB1 = (lB & 0x0000FF00) >> 8;
                    uint lB0 = lB & 0x000000FF;
                    // Byte k of each channel word becomes pixel k, and each masked byte is shifted
                    // to its field; for example, red byte 1 moves up 8 bits to 16 to 23 while
                    // green byte 1 already sits in 8 to 15. Red 0x04030201 gives red 1, 2, 3 and 4
                    // across the four pixels.
                    lScan0[lDestCntr++] = ((lR0 << 16) + (lG0 << 8) + lB0);
                    lScan0[lDestCntr++] = ((lR1 << 8) + lG1 + lB1);
                    lScan0[lDestCntr++] = (lR2 + (lG2 >> 8) + lB2);
                    lScan0[lDestCntr++] = ((lR3 >> 8) + (lG3 >> 16) + lB3);
                    ++lSrcCntr;
                }
            }

            aSrcRedBuffer.Unlock();
            aSrcGreenBuffer.Unlock();
            aSrcBlueBuffer.Unlock();
            lBitmap.UnlockBits(lBmpData);
            return lBitmap;
        }

        /// <summary>
        /// Reads one 32-bit value per pixel from a single buffer and shows it as gray; here
        /// aSrcLeftBound counts whole pixels.
        /// </summary>
        public static unsafe Bitmap CreateBitmapFromChannelsInt32(int aDestWidth,
                                                                  int aDestHeight,
                                                                  int aSrcLeftBound,
                                                                  ExclusiveNativeBuffer aSrcBuffer,
                                                                  int aScaleFactor)
        {
            Bitmap bitmap = new Bitmap(aDestWidth, aDestHeight, PixelFormat.Format32bppRgb);
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, 0, aDestWidth, aDestHeight);
            BitmapData bitmapData = bitmap.LockBits(rectangle, ImageLockMode.ReadWrite, bitmap.PixelFormat);

            aSrcBuffer.Lock();
            IntPtr lSrc = aSrcBuffer.MemoryPtr;
            IntPtr Scan0 = bitmapData.Scan0;
            int lStrideDst = bitmapData.Stride / 4;
            int lStrideSrc = aSrcBuffer.Stride / 4;
            uint* lScan0 = (uint*)Scan0.ToPointer();
            uint* lSrcEnd = (uint*)lSrc.ToPointer();
            for (int row = 0; row < Math.Min(aDestHeight, aSrcBuffer.RowsInUse); ++row)
            {
                // WARNING: Assumes that the source buffer has 32bit aligned rows
                int lSrcCntr = lStrideSrc * row + aSrcLeftBound;
                int lDestCntr = lStrideDst * row;
                // Columns advance one pixel at a time, up to the smaller of the bitmap width and
                // ColumnsInUse.
                for (int col = 0; col < Math.Min(aDestWidth, aSrcBuffer.ColumnsInUse); ++col)
                {
                    uint lValue = lSrcEnd[lSrcCntr];
                    // The value is copied into all three fields, so 0x40 becomes 0x404040; values
                    // above 255 are not masked and spill into higher fields.
                    lScan0[lDestCntr++] = (lValue << 16) + (lValue << 8) + lValue;
                    ++lSrcCntr;
                }
            }

            aSrcBuffer.Unlock();
            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }

        #region Signed Byte Methods
        // WARNING: Assumes SIGNED bytes as source
        public static unsafe Bitmap CreateBitmapFromChannelsSignedByte(int aDestWidth,
                                          int aDestHeight,
                                          int aSrcLeftBound,
                                          ExclusiveNativeBuffer aSrcRedBuffer,
                                          ExclusiveNativeBuffer aSrcGreenBuffer,
                                          ExclusiveNativeBuffer aSrcBlueBuffer,
                                          int aScaleFactor)
        {
            // Layout, bounds and grouping match the unsigned version; only the decoding of each
            // sample differs.
            var bitmap = new Bitmap(aDestWidth, aDestHeight, PixelFormat.Format32bppRgb);
            var lRect = new Rectangle(0, 0, aDestWidth, aDestHeight);
            var lBmpData = bitmap.LockBits(lRect, ImageLockMode.ReadWrite, bitmap.PixelFormat);
            aSrcRedBuffer.Lock();
            aSrcGreenBuffer.Lock();
            aSrcBlueBuffer.Lock();

            IntPtr lSrcR = aSrcRedBuffer.MemoryPtr;
            IntPtr lSrcG = aSrcGreenBuffer.MemoryPtr;
            IntPtr lSrcB = aSrcBlueBuffer.MemoryPtr;

            IntPtr Scan0 = lBmpData.Scan0;
            int lStrideDst = lBmpData.Stride / 4;
            int lStrideSrc = aSrcRedBuffer.Stride / 4;

            uint* lScan0 = (uint*)Scan0.ToPointer();
            uint* lSrcREnd = (uint*)lSrcR.ToPointer();
            uint* lSrcGEnd = (uint*)lSrcG.ToPointer();
            uint* lSrcBEnd = (uint*)lSrcB.ToPointer();

            for (int row = 0; row < Math.Min(aDestHeight, aSrcRedBuffer.RowsInUse); row++)
            {
                int lSrcCntr = lStrideSrc * row + aSrcLeftBound;
                int lDestCntr = lStrideDst * row;
                for (int col = 0; col + 4 <= Math.Min(aDestWidth, aSrcRedBuffer.ColumnsInUse); col += 4)
                {
                    #region Grabbing
                    uint lR = lSrcREnd[lSrcCntr];
                    // Each byte is first moved down to 0 to 255, so the offset below can act on it
                    // alone.
                    uint lR3 = (lR & 0xFF000000) >> 24;
                    uint lR2 = (lR & 0x00FF0000) >> 16;
                    uint lR1 = (lR & 0x0000FF00) >> 8;
                    uint lR0 = (lR & 0x000000FF);

                    uint lG = lSrcGEnd[lSrcCntr];
                    uint lG3 = (lG & 0xFF000000) >> 24;
                    uint lG2 = (lG & 0x00FF0000) >> 16;
                    uint lG1 = (lG & 0x0000FF00) >> 8;
                    uint lG0 = (lG & 0x000000FF);

                    uint lB = lSrcBEnd[lSrcCntr];
                    uint lB3 = (lB & 0xFF000000) >> 24;
                    uint lB2 = (lB & 0x00FF0000) >> 16;
                    uint lB1 = (lB & 0x0000FF00) >> 8;
                    uint lB0 = (lB & 0x000000FF);

                    // Back to uint
                    lR3 = (lR3 + 128) & 0xFF;
                    // Adding 128 and keeping the low byte maps two's-complement bytes -128 to 127
                    // onto 0 to 255: 0x80 (-128) becomes 0, 0x00 becomes 128, and 0x7F (127)
                    // becomes 255.
                    lR2 = (lR2 + 128) & 0xFF;
                    lR1 = (lR1 + 128) & 0xFF;
                    lR0 = (lR0 + 128) & 0xFF;
                    lG3 = (lG3 + 128) & 0xFF;
                    lG2 = (lG2 + 128) & 0xFF;
                    lG1 = (lG1 + 128) & 0xFF;
                    lG0 = (lG0 + 128) & 0xFF;
                    lB3 = (lB3 + 128) & 0xFF;
                    lB2 = (lB2 + 128) & 0xFF;
                    lB1 = (lB1 + 128) & 0xFF;
                    lB0 = (lB0 + 128) & 0xFF;
                    #endregion

                    // With every sample already in 0 to 255, each pixel uses the same shifts: red
                    // up 16, green up 8, blue as is.
                    lScan0[lDestCntr++] = (lR0 << 16) + (lG0 << 8) + lB0;
                    lScan0[lDestCntr++] = ((lR1) << 16) + ((lG1) << 8) + lB1;
                    lScan0[lDestCntr++] = ((lR2) << 16) + ((lG2) << 8) + lB2;
                    lScan0[lDestCntr++] = ((lR3) << 16) + ((lG3) << 8) + lB3;
                    ++lSrcCntr;
                }
            }
            aSrcRedBuffer.Unlock();
            aSrcGreenBuffer.Unlock();
            aSrcBlueBuffer.Unlock();
            bitmap.UnlockBits(lBmpData);
            return bitmap;
        }

        /// <summary>
        /// Writes into aDstBuffer one 32-bit gray value per pixel, the truncated mean of the three
        /// offset samples. The range walked comes only from red's RowsInUse and ColumnsInUse, so
        /// the destination must hold that many rows at its own stride.
        /// </summary>
        public static unsafe
            void CreateInt32GrayscaleFromChannelsSignedByte(ExclusiveNativeBuffer aDstBuffer,
                                                            int aDestWidth,
                                                            int aDestHeight,
                                                            int aSrcLeftBound,
                                                            ExclusiveNativeBuffer aSrcRedBuffer,
                                                            ExclusiveNativeBuffer aSrcGreenBuffer,
                                                            ExclusiveNativeBuffer aSrcBlueBuffer,
                                                            int aScaleFactor)
        {
            // The destination is locked first and unlocked last, so its in-use size is updated
            // while it is still locked.
            aDstBuffer.Lock();
            aSrcRedBuffer.Lock();
            aSrcGreenBuffer.Lock();
            aSrcBlueBuffer.Lock();

            IntPtr lSrcR = aSrcRedBuffer.MemoryPtr;
            IntPtr lSrcG = aSrcGreenBuffer.MemoryPtr;
            IntPtr lSrcB = aSrcBlueBuffer.MemoryPtr;

            IntPtr Scan0 = aDstBuffer.MemoryPtr;
            int lStrideDst = aDstBuffer.Stride / 4;
            int lStrideSrc = aSrcRedBuffer.Stride / 4;

            uint* lScan0 = (uint*)Scan0.ToPointer();
            uint* lSrcREnd = (uint*)lSrcR.ToPointer();
            uint* lSrcGEnd = (uint*)lSrcG.ToPointer();
            uint* lSrcBEnd = (uint*)lSrcB.ToPointer();

            for (int row = 0; row < aSrcRedBuffer.RowsInUse; row++)
            {
                int lSrcCntr = lStrideSrc * row + aSrcLeftBound;
                int lDestCntr = lStrideDst * row;
                // Columns step by four while col < ColumnsInUse, so a partial last group is
                // written in full: ColumnsInUse 10 writes 12 values per row.
                for (int col = 0; col < aSrcRedBuffer.ColumnsInUse; col += 4)
                {
                    #region Grabbing
                    uint lR = lSrcREnd[lSrcCntr];
                    uint lR3 = (lR & 0xFF000000) >> 24;
                    uint lR2 = (lR & 0x00FF0000) >> 16;
                    uint lR1 = (lR & 0x0000FF00) >> 8;
                    uint lR0 = (lR & 0x000000FF);

                    uint lG = lSrcGEnd[lSrcCntr];
                    uint lG3 = (lG & 0xFF000000) >> 24;
                    uint lG2 = (lG & 0x00FF0000) >> 16;
                    uint lG1 = (lG & 0x0000FF00) >> 8;
                    uint lG0 = (lG & 0x000000FF);

                    uint lB = lSrcBEnd[lSrcCntr];
                    uint lB3 = (lB & 0xFF000000) >> 24;
                    uint lB2 = (lB & 0x00FF0000) >> 16;
                    uint lB1 = (lB & 0x0000FF00) >> 8;
                    uint lB0 = (lB & 0x000000FF);

                    // Back to uint
                    lR3 = (lR3 + 128) & 0xFF;
                    lR2 = (lR2 + 128) & 0xFF;
                    lR1 = (lR1 + 128) & 0xFF;
                    lR0 = (lR0 + 128) & 0xFF;
                    lG3 = (lG3 + 128) & 0xFF;
                    lG2 = (lG2 + 128) & 0xFF;
                    lG1 = (lG1 + 128) & 0xFF;
                    lG0 = (lG0 + 128) & 0xFF;
                    lB3 = (lB3 + 128) & 0xFF;
                    lB2 = (lB2 + 128) & 0xFF;
                    lB1 = (lB1 + 128) & 0xFF;
                    lB0 = (lB0 + 128) & 0xFF;
                    #endregion

                    // Integer division truncates: samples 0x00, 0x00 and 0x01 become 128, 128 and
                    // 129, which sum to 385 and give 128.
                    lScan0[lDestCntr++] = (lR0 + lG0 + lB0) / 3;
                    lScan0[lDestCntr++] = (lR1 + lG1 + lB1) / 3;
                    lScan0[lDestCntr++] = (lR2 + lG2 + lB2) / 3;
                    lScan0[lDestCntr++] = (lR3 + lG3 + lB3) / 3;
                    ++lSrcCntr;
                }
            }
            // The destination takes the source's in-use size, counted in pixels.
            aDstBuffer.ColumnsInUse = aSrcRedBuffer.ColumnsInUse;
            aDstBuffer.RowsInUse = aSrcRedBuffer.RowsInUse;
            aSrcRedBuffer.Unlock();
            aSrcGreenBuffer.Unlock();
            aSrcBlueBuffer.Unlock();
            aDstBuffer.Unlock();
        }
        #endregion
        #endregion
    }
}
