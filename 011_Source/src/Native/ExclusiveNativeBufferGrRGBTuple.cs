/*
 * Extends the three-channel RGB tuple with a gray buffer of the same number and size. It keeps all
 * four buffers together for locking, in-use sizing and disposal by overriding the base members and
 * calling the base first. Two methods render the tuple to 32-bit ARGB bitmaps, one from the red,
 * green and blue buffers and one from the gray buffer alone, each reading one int per pixel.
 */
using System;

namespace Native
{
using System.Drawing;
using System.Drawing.Imaging;

    public class ExclusiveNativeBufferGrRGBTuple : ExclusiveNativeBufferRGBTuple, IDisposable, Native.IExclusiveNativeBufferTuple, IExclusiveNativeBufferGrGTuple
    {
        public ExclusiveNativeBuffer mGray;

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
                // Same buffer as the inherited G field.
                return this.G;
            }
        }

        public override int ColumnsInUse
        {
            get
            {
                // In-use size is read from gray; the setter writes R, G and B through the base and
                // then gray, keeping all four equal.
                return mGray.ColumnsInUse;
            }
            set
            {
                base.ColumnsInUse = value;
                mGray.ColumnsInUse = value;
            }
        }

        public override int RowsInUse
        {
            get
            {
                return mGray.RowsInUse;
            }
            set
            {
                base.RowsInUse = value;
                mGray.RowsInUse = value;
            }
        }

        public ExclusiveNativeBufferGrRGBTuple(int aNumber, int aWidth, int aHeight) : base(aNumber, aWidth, aHeight)
        {
            mGray = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight, false);
        }

        #region Memory Methods
        public override void Lock()
        {
            base.Lock();
            mGray.Lock();
        }

        public override void Unlock()
        {
            base.Unlock();
            mGray.Unlock();
        }
        #endregion

        #region Bitmaps
        public unsafe Bitmap ColorsToBitmap()
        {
            // The bitmap covers just the in-use area; in a 32-bit format each row is width times 4
            // bytes, so y times width ints reaches bitmap row y.
            System.Drawing.Rectangle lRect = new System.Drawing.Rectangle(0, 0, this.ColumnsInUse, this.RowsInUse);
            Bitmap lBitmap = new Bitmap(lRect.Width, lRect.Height, PixelFormat.Format32bppArgb);
            BitmapData lBitDat = lBitmap.LockBits(lRect, System.Drawing.Imaging.ImageLockMode.WriteOnly, lBitmap.PixelFormat);

            this.R.Lock();
            this.G.Lock();
            this.B.Lock();
            for (int y = 0; y < lRect.Height; y++)
            {
                int loc = y * lRect.Width;
                int* lBmpScan0 = (int*)lBitDat.Scan0 + loc;
                // Source rows are stepped by each buffer's Width in ints, one int per pixel,
                // unlike the byte-packed static helpers of the base.
                int* lRgray = (int*)this.R.MemoryPtr + y * this.R.Width;
                int* lGgray = (int*)this.G.MemoryPtr + y * this.G.Width;
                int* lBgray = (int*)this.B.MemoryPtr + y * this.B.Width;
                // Each pixel starts fully opaque, then adds red shifted 16, green shifted 8, and
                // blue. Values are not masked, so they must lie in 0 to 255 or they carry into the
                // next field. Red 10, green 20, blue 30 give 0xFF0A141E.
                for (int x = 0; x < lRect.Width; x++)
                {
                    *lBmpScan0 = unchecked((int)0xFF000000);
                    *lBmpScan0 += *lRgray << 0x10;
                    *lBmpScan0 += *lGgray << 0x08;
                    *lBmpScan0 += *lBgray;
                    lBmpScan0++;
                    lRgray++;
                    lGgray++;
                    lBgray++;
                }
            }
            this.R.Unlock();
            this.G.Unlock();
            this.B.Unlock();

            lBitmap.UnlockBits(lBitDat);

            return lBitmap;
        }

        public unsafe Bitmap GrayToBitmap()
        {
            System.Drawing.Rectangle lRect = new System.Drawing.Rectangle(0, 0, this.ColumnsInUse, this.RowsInUse);
            Bitmap lBitmap = new Bitmap(lRect.Width, lRect.Height, PixelFormat.Format32bppArgb);
            BitmapData lBitDat = lBitmap.LockBits(lRect, System.Drawing.Imaging.ImageLockMode.WriteOnly, lBitmap.PixelFormat);

            this.Gray.Lock();
            for (int y = 0; y < lRect.Height; y++)
            {
                int loc = y * lRect.Width;
                int* lBmpScan0 = (int*)lBitDat.Scan0 + loc;
                int* lgray = (int*)this.Gray.MemoryPtr + y * this.Gray.Width;
                // Gray is written into all three colour fields, so gray 128 becomes 0xFF808080;
                // the same 0 to 255 range applies.
                for (int x = 0; x < lRect.Width; x++)
                {
                    *lBmpScan0 = unchecked((int)0xFF000000);
                    *lBmpScan0 += *lgray << 0x10;
                    *lBmpScan0 += *lgray << 0x08;
                    *lBmpScan0 += *lgray;
                    lBmpScan0++;
                    lgray++;
                }
            }
            this.Gray.Unlock();

            lBitmap.UnlockBits(lBitDat);

            return lBitmap;
        }
        #endregion

        #region Memory Methods
        protected override void Dispose(bool disposing)
        {
            // The base frees R, G and B first; gray is freed only on explicit disposal.
            base.Dispose(disposing);
            if (disposing)
            {
                AuxiliaryFunctions.Termination.SafeDispose(ref mGray);
            }
        }
#pragma warning disable 0465
        ~ExclusiveNativeBufferGrRGBTuple()
        {
            Dispose(false);
        }
#pragma warning restore 0465
        #endregion
    }
}
