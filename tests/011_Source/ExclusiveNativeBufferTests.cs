using System;
using System.Drawing;
using System.Drawing.Imaging;
using Native;
using Xunit;

namespace Tests
{
    public class ExclusiveNativeBufferTests
    {
        // line y, column x holds y * 100 + x
        internal static unsafe ExclusiveNativeBuffer Numbered(int aWidth, int aHeight, bool aCircular)
        {
            var buffer = new ExclusiveNativeBuffer(1, aWidth, aHeight, aCircular) { ColumnsInUse = aWidth, RowsInUse = aHeight };
            buffer.Lock();
            int* p = (int*)buffer.MemoryPtr.ToPointer();
            for (int y = 0; y < aHeight; y++)
                for (int x = 0; x < aWidth; x++)
                    p[y * buffer.Width + x] = y * 100 + x;
            buffer.Unlock();
            return buffer;
        }

        static int Pixel(Bitmap aBitmap, int x, int y)
        {
            return aBitmap.GetPixel(x, y).ToArgb() & 0xFFFFFF;
        }

        [Fact]
        public unsafe void AllocateLockFillAndCopy()
        {
            using (var source = Numbered(6, 5, false))
            using (var copy = new ExclusiveNativeBuffer(2, 6, 5, false))
            {
                Assert.Equal(source.Width * 4, source.Stride);
                Assert.False(source.IsLocked);
                Assert.Throws<Exception>(() => source.MemoryPtr);
                ExclusiveNativeBuffer.CloneData(source, copy);
                Assert.False(source.IsLocked || copy.IsLocked);
                Assert.Equal(5, copy.RowsInUse);
                copy.Lock();
                int* p = (int*)copy.MemoryPtr.ToPointer();
                Assert.Equal(4 * 100 + 5, p[4 * copy.Width + 5]);
                copy.Unlock();
            }
        }

        [Fact]
        public void LockIsExclusiveBetweenThreads()
        {
            using (var buffer = new ExclusiveNativeBuffer(0, 4, 4, false))
            {
                buffer.Lock();
                var other = new System.Threading.Thread(() => { buffer.Lock(); buffer.Unlock(); });
                other.Start();
                Assert.False(other.Join(200));
                buffer.Unlock();
                Assert.True(other.Join(2000));
            }
        }

        [Fact]
        public void CircularSnapshotReadsAcrossTheWrap()
        {
            using (var ring = Numbered(4, 8, true))
            {
                Assert.Equal(7UL, ring.CircularRowsMask);
                ExclusiveNativeSnapshootBuffer snapshot = ring.CreateCircularSnapShot(6, 4);
                Assert.Equal(6, snapshot.TopLine);
                Assert.Equal(2, snapshot.NextLine);
                Assert.Equal(3, snapshot.GetLinesDiff(1, 6));
                using (Bitmap bitmap = snapshot.ToBitmap())
                {
                    Assert.Equal(new[] { 603, 703, 3, 103 }, new[] { Pixel(bitmap, 3, 0), Pixel(bitmap, 3, 1), Pixel(bitmap, 3, 2), Pixel(bitmap, 3, 3) });
                }
                Bitmap copy = null;
                snapshot.ToBitmap2(ref copy, false, 1, 3, 1, 3);
                Assert.Equal(new Size(2, 2), copy.Size);
                Assert.Equal(1, Pixel(copy, 0, 1));
            }
        }

        [Fact]
        public void CircularHeightMustBeAPowerOfTwo()
        {
            Assert.Throws<ArgumentException>(() => new ExclusiveNativeBuffer(0, 4, 6, true));
        }

        [Fact]
        public void BufferToBitmapAndBack()
        {
            using (var source = Numbered(5, 3, false))
            using (Bitmap bitmap = source.ToBitmap())
            using (var target = new ExclusiveNativeBuffer(0, 5, 3, false))
            {
                Assert.Equal(new Size(5, 3), bitmap.Size);
                Assert.Equal(204, Pixel(bitmap, 4, 2));
                target.FromBitmap(bitmap, 0);
                Assert.Equal(5, target.ColumnsInUse);
                using (Bitmap back = target.ToBitmap())
                    Assert.Equal(204, Pixel(back, 4, 2));
            }
        }

        [Fact]
        public void ReferenceBufferKeepsLinesBeforeLineZero()
        {
            using (var bitmap = new Bitmap(3, 6, PixelFormat.Format32bppRgb))
            using (var reference = new ExclusiveNativeBuffer(0, 3, 4, false))
            {
                for (int y = 0; y < 6; y++)
                    bitmap.SetPixel(1, y, Color.FromArgb(0, 0, y + 1));
                reference.FromBitmap(bitmap, -2);
                reference.ColumnsInUse = 3;
                using (Bitmap back = reference.ToBitmap(false, -2, 4))
                {
                    Assert.Equal(6, back.Height);
                    for (int y = 0; y < 6; y++)
                        Assert.Equal(y + 1, Pixel(back, 1, y));
                }
                using (var clone = new ExclusiveNativeBuffer(0, 3, 4, false))
                {
                    ExclusiveNativeBuffer.CloneData(reference, clone);
                    using (Bitmap back = clone.ToBitmap(false, -2, 0))
                        Assert.Equal(1, Pixel(back, 1, 0));
                }
            }
        }

        [Fact]
        public unsafe void ChannelTupleImagesUseTheBufferWidthAsPitch()
        {
            using (var tuple = new ExclusiveNativeBufferGrRGBTuple(0, 8, 3) { ColumnsInUse = 4, RowsInUse = 3 })
            {
                foreach (ExclusiveNativeBuffer channel in new[] { tuple.Gray, tuple.R, tuple.G, tuple.B })
                {
                    channel.Lock();
                    for (int y = 0; y < 3; y++)
                        for (int x = 0; x < 8; x++)
                            ((int*)channel.MemoryPtr.ToPointer())[y * 8 + x] = y * 10 + x;
                    channel.Unlock();
                }
                using (Bitmap gray = tuple.GrayToBitmap())
                using (Bitmap colors = tuple.ColorsToBitmap())
                {
                    Assert.Equal(new Size(4, 3), gray.Size);
                    Assert.Equal(Color.FromArgb(21, 21, 21).ToArgb(), gray.GetPixel(1, 2).ToArgb());
                    Assert.Equal(Color.FromArgb(23, 23, 23).ToArgb(), colors.GetPixel(3, 2).ToArgb());
                }
            }
        }

        [Fact]
        public void CopyLinesShiftsColumnsAndClearUsedLinesEmptiesThem()
        {
            using (var source = Numbered(4, 4, false))
            using (var zoom = new ExclusiveNativeBuffer(0, 4, 8, false) { ColumnsInUse = 4 })
            {
                zoom.CopyLines(source, 4, 0, 2, 3);   // one Int32 to the left, to line 2
                zoom.RowsInUse = 5;
                using (Bitmap bitmap = zoom.ToBitmap())
                {
                    Assert.Equal(0, Pixel(bitmap, 0, 1));
                    Assert.Equal(1, Pixel(bitmap, 0, 2));
                    Assert.Equal(203, Pixel(bitmap, 2, 4));
                    Assert.Equal(0, Pixel(bitmap, 3, 4));
                }
                zoom.ClearUsedLines();
                using (Bitmap bitmap = zoom.ToBitmap())
                    Assert.Equal(0, Pixel(bitmap, 0, 2));
            }
        }
    }
}
