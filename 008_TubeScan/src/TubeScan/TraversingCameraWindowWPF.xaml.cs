/*
 * Displays each new traversing-camera image in a WriteableBitmap on the window's image element.
 * After AttachToTraversingCameraImageEvent, every image event queues ShowImage on the window's
 * dispatcher. ShowImage skips the frame when the window is hidden or the image's lock cannot be
 * taken at once. Otherwise it copies the image into the bitmap's back buffer under a read lock.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TubeBase;

namespace TubeScan
{
    /// <summary>
    /// Shows the live image of the traversing camera on the secondary monitor
    /// (placed and sized by the TraversingCameraControlWindow).
    /// </summary>
    public partial class TraversingCameraWindowWPF : Window
    {
        private WriteableBitmap traversingCameraBitmap;

        public TraversingCameraWindowWPF()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The secondary monitor lies right of the primary one.
        /// </summary>
        public double LeftOffset
        {
            // The secondary monitor's left edge is taken to be the primary screen's width in
            // device-independent units.
            get { return SystemParameters.PrimaryScreenWidth; }
        }

        public void AttachToTraversingCameraImageEvent()
        {
            GD.Vision.TraversingCameraNewImageEvent += this.GD_Vision_NewTraversingCameraImageEvent;
        }

        public void DetachFromTraversingCameraImageEvent()
        {
            GD.Vision.TraversingCameraNewImageEvent -= this.GD_Vision_NewTraversingCameraImageEvent;
        }

        private void GD_Vision_NewTraversingCameraImageEvent(int newTraversingCameraImageIndex, int registrationY)
        {
            // BeginInvoke moves the work to the window's thread without blocking the caller; the
            // registration value is not used.
            this.Dispatcher.BeginInvoke(new Action(() => this.ShowImage(newTraversingCameraImageIndex)));
        }

        private void ShowImage(int imageIndex)
        {
            // TryEnterReadLock(0) does not wait, so a frame that is being written is skipped
            // instead of delaying the UI thread.
            if (this.Visibility != Visibility.Visible || !GD.Memory.TraversingCameraImageReaderWriterLockSlims[imageIndex].TryEnterReadLock(0))
            {
                return;
            }

            try
            {
                int width = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth;
                int height = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight;
                // The bitmap is recreated and rebound only when the configured image size changes,
                // so that it matches the camera image.
                if (this.traversingCameraBitmap == null || this.traversingCameraBitmap.PixelWidth != width || this.traversingCameraBitmap.PixelHeight != height)
                {
                    this.traversingCameraBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                    this.TraversingCameraImage.Source = this.traversingCameraBitmap;
                }

                // WriteableBitmap requires the back buffer to be written between Lock and Unlock,
                // and the dirty rectangle marks the whole image for redraw.
                this.traversingCameraBitmap.Lock();
                GD.Memory.TraversingCameraImages[imageIndex].ToIntPtr(this.traversingCameraBitmap.BackBuffer);
                this.traversingCameraBitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
                this.traversingCameraBitmap.Unlock();
            }
            finally
            {
                // This is reached only after the read lock was taken, because both early exits
                // return before the try.
                GD.Memory.TraversingCameraImageReaderWriterLockSlims[imageIndex].ExitReadLock();
            }
        }
    }
}
