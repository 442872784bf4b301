/*
 * Keeps one WPF WriteableBitmap alive across repeated draws and swaps in a new one only when a
 * requested size or pixel format no longer fits. Each ReArrange method compares the request with
 * the current bitmap. On a mismatch it replaces the bitmap and returns true; otherwise it keeps
 * the bitmap, records the requested size as the used area, and returns false. Callers holding
 * Source must fetch it again after a true result. The WritePixels overloads pass straight through
 * to whichever bitmap is current.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TubeBase
{
  public class nqDynamicWriteableBitmap
  {
    private WriteableBitmap mBitmap;
    /// <summary>
    /// The used area matches the full bitmap after every allocation. It can be smaller only through
    /// ReArrangeWithTolerance or the UsedPixelHeight setter.
    /// </summary>
    private int usedPixelWidth;
    private int usedPixelHeight;

    public PixelFormat Format
    {
      get { return mBitmap.Format; }
    }

    public int PixelHeight
    {
      get { return mBitmap.PixelHeight; }
    }

    public int PixelWidth
    {
      get { return mBitmap.PixelWidth; }
    }

    public BitmapSource Source
    {
      get { return mBitmap; }
    }

    public int UsedPixelWidth
    {
      get { return usedPixelWidth; }
    }

    public int UsedPixelHeight
    {
      get { return usedPixelHeight; }
      // Lets callers shrink the used height without reallocating. The value is not checked against
      // PixelHeight.
      set { usedPixelHeight = value; }
    }

    [System.Security.SecurityCritical]
    public nqDynamicWriteableBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette)
    {
      mBitmap = new WriteableBitmap(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, palette);
      usedPixelWidth = mBitmap.PixelWidth;
      usedPixelHeight = mBitmap.PixelHeight;
    }

    [System.Security.SecurityCritical]
    public nqDynamicWriteableBitmap(nqDynamicWriteableBitmap aSource, PixelFormat pixelFormat, BitmapPalette palette)
    {
      // Only the size and DPI come from aSource; its pixels are not copied.
      mBitmap = new WriteableBitmap(aSource.PixelWidth, aSource.PixelHeight, aSource.mBitmap.DpiX, aSource.mBitmap.DpiY, pixelFormat, palette);
      usedPixelWidth = mBitmap.PixelWidth;
      usedPixelHeight = mBitmap.PixelHeight;
    }

    [System.Security.SecurityCritical]
    public bool ReArrangeWithTolerance(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette, double aHeightTolerance)
    {
      // The bitmap is reused when width and format match and the requested height lies between
      // aHeightTolerance times the current height and the current height. For example, with a
      // current height of 1000 and a tolerance of 0.8, a request of 900 reuses the bitmap with a
      // used height of 900, while a request of 700 or 1100 allocates a new bitmap at that height.
      if (mBitmap == null || mBitmap.PixelWidth != pixelWidth || mBitmap.PixelHeight < pixelHeight || pixelHeight < aHeightTolerance*mBitmap.PixelHeight || mBitmap.Format != pixelFormat)
      {
        mBitmap = new WriteableBitmap(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, null);
        usedPixelWidth = mBitmap.PixelWidth;
        usedPixelHeight = mBitmap.PixelHeight;
        return true;
      }
      usedPixelWidth = pixelWidth;
      usedPixelHeight = pixelHeight;
      return false;
    }

    [System.Security.SecurityCritical]
    public bool ReArrange(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette)
    {
      // The size must match exactly. DPI and palette are not compared, so a request that differs
      // only in those keeps the old bitmap.
      if (mBitmap == null || mBitmap.PixelWidth != pixelWidth || mBitmap.PixelHeight != pixelHeight || mBitmap.Format != pixelFormat)
      {
        mBitmap = new WriteableBitmap(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, palette);
        usedPixelWidth = mBitmap.PixelWidth;
        usedPixelHeight = mBitmap.PixelHeight;
        return true;
      }
      usedPixelWidth = pixelWidth;
      usedPixelHeight = pixelHeight;
      return false;
    }

    [System.Security.SecurityCritical]
    public bool ReArrangeToSize(nqDynamicWriteableBitmap aSource, PixelFormat pixelFormat, BitmapPalette palette)
    {
      // Size and DPI are taken from aSource, but DPI is applied only when a new bitmap is
      // allocated.
      if (mBitmap == null || mBitmap.PixelWidth != aSource.PixelWidth || mBitmap.PixelHeight != aSource.PixelHeight || mBitmap.Format != pixelFormat)
      {
        mBitmap = new WriteableBitmap(aSource.PixelWidth, aSource.PixelHeight, aSource.mBitmap.DpiX, aSource.mBitmap.DpiY, pixelFormat, palette);
        usedPixelWidth = mBitmap.PixelWidth;
        usedPixelHeight = mBitmap.PixelHeight;
        return true;
      }
      usedPixelWidth = aSource.PixelWidth;
      usedPixelHeight = aSource.PixelHeight;
      return false;
    }

    [System.Security.SecurityCritical]
    public void WritePixels(Int32Rect sourceRect, Array sourcePixels, Int32 sourcePixelsStride, Int32 sourceOffset)
    {
      // Writes go to whichever bitmap is current. A reallocation by any ReArrange call drops
      // earlier pixels, so write after rearranging.
      mBitmap.WritePixels(sourceRect, sourcePixels, sourcePixelsStride, sourceOffset);
    }

    [System.Security.SecurityCritical]
    public void WritePixels(Int32Rect sourceRect, IntPtr sourceBuffer, Int32 sourceBufferSize, Int32 sourceBufferStride)
    {
      mBitmap.WritePixels(sourceRect, sourceBuffer, sourceBufferSize, sourceBufferStride);
    }

    [System.Security.SecurityCritical]
    public void WritePixels(Int32Rect sourceRect, Array sourceBuffer, Int32 sourceBufferStride, Int32 destinationX, Int32 destinationY)
    {
      mBitmap.WritePixels(sourceRect, sourceBuffer, sourceBufferStride, destinationX, destinationY);
    }

    [System.Security.SecurityCritical]
    public void WritePixels(Int32Rect sourceRect, IntPtr sourceBuffer, Int32 sourceBufferSize, Int32 sourceBufferStride, Int32 destinationX, Int32 destinationY)
    {
      mBitmap.WritePixels(sourceRect, sourceBuffer, sourceBufferSize, sourceBufferStride, destinationX, destinationY);
    }
  }
}
