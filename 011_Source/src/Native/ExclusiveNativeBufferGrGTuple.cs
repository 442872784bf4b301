/*
 * Pairs an existing RGB channel tuple with a gray buffer of its own, sized from the red channel,
 * and passes lock, unlock and in-use size changes to all of them so they stay in step. The
 * constructor marks the green channel as shared, so G and Green hand out the RGB tuple's green
 * buffer rather than a separate one. Disposal frees only the gray buffer allocated here; the RGB
 * tuple passed in is left for its creator to dispose. A static helper turns three byte-packed
 * channel buffers into a 32-bit RGB bitmap, four pixels per source word.
 */
using System;

namespace Native
{
using System.Drawing;
using System.Drawing.Imaging;
using System.Media;

    public class ExclusiveNativeBufferGrGTuple : IDisposable, Native.IExclusiveNativeBufferTuple, IExclusiveNativeBufferGrGTuple
    {
        #region Fields
        /// <summary>
        /// When true, green comes from the RGB tuple, and no separate green buffer is locked,
        /// unlocked or resized.
        /// </summary>
        protected bool mSharedGreenChannel;
        private ExclusiveNativeBuffer mG;
        public ExclusiveNativeBuffer mGray;
        protected ExclusiveNativeBufferRGBTuple mRGBTuple;
        #endregion

        #region Properties
        public ExclusiveNativeBuffer G
        {
            get
            {
                if (!mSharedGreenChannel)
                    return mG;
                return mRGBTuple.G;
            }
        }

        public ExclusiveNativeBuffer Gray
        {
            get
            {
                return mGray;
            }
        }

        public ExclusiveNativeBuffer Green
        {
            get
            {
                if (!mSharedGreenChannel)
                    return mG;
                return mRGBTuple.G;
            }
        }

        public bool IsLocked
        {
            get
            {
                // Reflects only the gray buffer's state; Lock and Unlock change it together with
                // the RGB buffers, so it stays representative when callers go through those
                // methods.
                return mGray.IsLocked;
            }
        }

        public int ColumnsInUse
        {
            get
            {
                return mGray.ColumnsInUse;
            }
            set
            {
                // The chained assignment gives the RGB tuple and the gray buffer the same width,
                // and the getter reads gray, so gray is the reference value.
                mRGBTuple.ColumnsInUse = mGray.ColumnsInUse = value;
                // A separate green buffer needs its own update only when the channel is not
                // shared; a shared green was already covered by the tuple's setter.
                if (!mSharedGreenChannel)
                {
                    G.ColumnsInUse = value;
                }
            }
        }

        public int RowsInUse
        {
            get
            {
                return mGray.RowsInUse;
            }
            set
            {
                mRGBTuple.RowsInUse = mGray.RowsInUse = value;
                if (!mSharedGreenChannel)
                {
                    G.RowsInUse = value;
                }
            }
        }
        #endregion

        #region Constructors
        public ExclusiveNativeBufferGrGTuple(ExclusiveNativeBufferRGBTuple aRGBTuple)
        {
            mRGBTuple = aRGBTuple;
            // Gray takes the red channel's number, width and height, so it matches the RGB layout.
            mGray = new ExclusiveNativeBuffer(aRGBTuple.R.Number, aRGBTuple.R.Width, aRGBTuple.R.Height, false);
            mSharedGreenChannel = true;
        }
        #endregion

        #region Memory Methods
        public void Lock()
        {
            // Order is RGB channels, then a separate green if not shared, then gray; Unlock
            // follows the same order.
            mRGBTuple.Lock();
            if (!mSharedGreenChannel)
            {
                G.Lock();
            }
            mGray.Lock();
        }

        public void Unlock()
        {
            mRGBTuple.Unlock();
            if (!mSharedGreenChannel)
            {
                G.Unlock();
            }
            mGray.Unlock();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the gray buffer is released, and only on explicit disposal; the finalizer
            // passes false and frees nothing here.
            if (disposing)
            {
                AuxiliaryFunctions.Termination.SafeDispose(ref mGray);
            }

        }
#pragma warning disable 0465
        ~ExclusiveNativeBufferGrGTuple()
        {
            Dispose(false);
        }
#pragma warning restore 0465
        #endregion

        #region Bitmap Methods
        /// <summary>
        /// Converts the tuple's whole in-use area from the left edge, so the bitmap is ColumnsInUse
        /// by RowsInUse pixels.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(ExclusiveNativeBufferRGBTuple aSrc,
                                                          int aScaleFactor)
        {
            return ExclusiveNativeBufferGrGTuple.CreateBitmapFromChannelsByte(aSrc.ColumnsInUse,
                                                                              aSrc.RowsInUse,
                                                                              0,
                                                                              aSrc.R,
                                                                              aSrc.G,
                                                                              aSrc.B,
                                                                              aScaleFactor);
        }

        /// <summary>
        /// Same conversion with a caller-chosen bitmap size and a left offset counted in 32-bit
        /// source words, which is four pixels per unit.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(int aDestWidth,
                                                                 int aDestHeight,
                                                                 int aSrcLeftBound,
                                                                 ExclusiveNativeBufferRGBTuple aSrc,
                                                                 int aScaleFactor)
        {
            return ExclusiveNativeBufferGrGTuple.CreateBitmapFromChannelsByte(aDestWidth,
                                                                              aDestHeight,
                                                                              aSrcLeftBound,
                                                                              aSrc.R,
                                                                              aSrc.G,
                                                                              aSrc.B,
                                                                              aScaleFactor);
        }

        public static unsafe Bitmap CreateBitmapFromChannelsByte(int aDestWidth,
                                                                          int aDestHeight,
                                                                          int aSrcLeftBound,
                                                                          ExclusiveNativeBuffer aSrcRedBuffer,
                                                                          ExclusiveNativeBuffer aSrcGreenBuffer,
                                                                          ExclusiveNativeBuffer aSrcBlueBuffer,
                                                                          int aScaleFactor)
        {
            // Each bitmap pixel is one 32-bit word with red in bits 16 to 23, green in 8 to 15 and
            // blue in 0 to 7; the top byte is unused in this format.
            Bitmap lBitmap = new Bitmap(aDestWidth, aDestHeight, PixelFormat.Format32bppRgb);
            System.Drawing.Rectangle lRect = new System.Drawing.Rectangle(0, 0, aDestWidth, aDestHeight);
            // The bitmap is locked before the sources and unlocked after them, so every write
            // lands before UnlockBits commits the pixel data.
            BitmapData lBmpData = lBitmap.LockBits(lRect, ImageLockMode.ReadWrite, lBitmap.PixelFormat);

            aSrcRedBuffer.Lock();
            aSrcGreenBuffer.Lock();
            aSrcBlueBuffer.Lock();

            IntPtr lSrcR = aSrcRedBuffer.MemoryPtr;
            IntPtr lSrcG = aSrcGreenBuffer.MemoryPtr;
            IntPtr lSrcB = aSrcBlueBuffer.MemoryPtr;
            IntPtr Scan0 = lBmpData.Scan0;
            // Both strides are turned from bytes into 32-bit words: a destination word is one
            // pixel, a source word holds four byte pixels. Green and blue are indexed with red's
            // stride, so all three channels must share one layout.
            int lStrideDst = lBmpData.Stride / 4;
            int lStrideSrc = aSrcRedBuffer.Stride / 4;
            uint* lScan0 = (uint*)Scan0.ToPointer();
            uint* lSrcREnd = (uint*)lSrcR.ToPointer();
            uint* lSrcGEnd = (uint*)lSrcG.ToPointer();
            uint* lSrcBEnd = (uint*)lSrcB.ToPointer();
            // Rows stop at the smaller of red's RowsInUse and the bitmap height; any further
            // bitmap rows are left as the new bitmap holds them.
            for (int row = 0; row < aSrcRedBuffer.RowsInUse && row < aDestHeight; ++row)
            {
                int lSrcCntr = (lStrideSrc) * row + aSrcLeftBound;
                int lDestCntr = lStrideDst * row;
                // Each step consumes one source word and writes four pixels. Because the test is
                // col < ColumnsInUse, a partial last group still yields four pixels if they fit:
                // ColumnsInUse 10 and width 12 give groups at 0, 4 and 8, twelve pixels. Trailing
                // bitmap columns that cannot take a full group of four are not written.
                for (int col = 0; col < aSrcRedBuffer.ColumnsInUse && col + 4 <= aDestWidth; col += 4)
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
                    // Byte k of each channel word becomes pixel k, so red 0x04030201 gives the
                    // four pixels red 1, 2, 3 and 4. Each masked byte is shifted into its field;
                    // for pixel 1, red byte 1 moves up 8 bits, green byte 1 already sits in bits 8
                    // to 15, and blue byte 1 moves down 8.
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
        #endregion
    }
}
