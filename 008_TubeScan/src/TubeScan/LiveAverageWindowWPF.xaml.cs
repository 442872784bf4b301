/*
 * WPF window that displays a live average image taken either from a locked native buffer or from a
 * System.Drawing bitmap in simulation. Both entry points pin their source memory and pass a
 * pointer and stride to ShowImageFromData. That method reuses one WriteableBitmap while the width,
 * height and pixel format stay the same. Closing the window only hides it, so the instance stays
 * usable.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;



using TubeSystem;
using TubeBase;


using System.ComponentModel;

namespace TubeScan
{
	/// <summary>
	/// Interaction logic for LiveAverageWindowWPF.xaml
	/// </summary>
	public partial class LiveAverageWindowWPF : Window
	{
        private readonly int DPI_X;
        private readonly int DPI_Y;
               
		public LiveAverageWindowWPF()
		{
            this.DPI_X = GD.SystemParametersDpiX;
            this.DPI_Y = GD.SystemParametersDpiY;

            this.InitializeComponent();
		}

        /// <summary>
        /// Cancels the close and hides the window, so later Show calls reuse the same instance.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;

            base.OnClosing(e);
            
            this.Hide();
        }

        System.Windows.Media.Imaging.WriteableBitmap iWBitmap;

        public void ShowWPFImage(Native.ExclusiveNativeBuffer aBuffer, int ShowWidth, int ShowHeight, PixelFormat aPF)
        {
            // The buffer stays locked only while its pixels are copied into the WPF bitmap.
            aBuffer.Lock();
            ShowImageFromData(aBuffer.MemoryPtr, aBuffer.Stride, ShowWidth, ShowHeight, aPF);
            aBuffer.Unlock();
        }

        public void ShowWPFImageSimulation(System.Drawing.Bitmap aBitmap, int NoOfBuffer, int ShowWidth, int ShowHeight, PixelFormat aPF)
        {
            System.Drawing.Rectangle rect1 = new System.Drawing.Rectangle(0, 0, ShowWidth, ShowHeight);

            System.Drawing.Imaging.PixelFormat format = aBitmap.PixelFormat;
            System.Drawing.Imaging.BitmapData copyBitmapData;

            // Locks a ShowWidth by ShowHeight region at the bitmap's own pixel format. aPF must
            // describe that same layout for the copy to be read correctly.
            copyBitmapData = aBitmap.LockBits(rect1, System.Drawing.Imaging.ImageLockMode.ReadOnly, format);
            
            ShowImageFromData(copyBitmapData.Scan0, copyBitmapData.Stride, ShowWidth, ShowHeight, aPF);  
            aBitmap.UnlockBits(copyBitmapData);
        }

        private void ShowImageFromData(IntPtr aData, int aStride, int ShowWidth, int ShowHeight, PixelFormat aPF)
        {
            // Recreates the bitmap, at 72 dpi, only when the size or pixel format changes.
            if (this.iWBitmap == null || this.iWBitmap.PixelWidth != ShowWidth || this.iWBitmap.PixelHeight != ShowHeight || this.iWBitmap.Format != aPF)
            {
                this.iWBitmap = new System.Windows.Media.Imaging.WriteableBitmap(ShowWidth, ShowHeight, 72, 72, aPF, null);
            }
            
            // The buffer size is stride times height. For example, 640x480 Bgr32 with stride 2560
            // is 1,228,800 bytes.
            this.iWBitmap.WritePixels(new Int32Rect(0, 0, ShowWidth, ShowHeight), aData, aStride * ShowHeight, aStride, 0, 0);
            this.ShowImage(this.iWBitmap);
        }

        private void ShowImage(BitmapSource aWpfImg)
        {
            this.LiveAverageImage.Stretch = System.Windows.Media.Stretch.Uniform;
            this.LiveAverageImage.Source = aWpfImg;
        }
    }
}
