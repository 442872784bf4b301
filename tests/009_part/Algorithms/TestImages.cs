using System;
using Native;

namespace Tests
{
    /// <summary> A printed repeat of W x H pixels (gray 8 x 8 blocks) as reference (four repeats) and as ring buffer snapshot </summary>
    public static class TestImages
    {
        public const int W = 256, H = 128, Extra = 16;
        static readonly byte[] blocks = new byte[(W / 8) * (H / 8)];
        static readonly System.Collections.Generic.List<ExclusiveNativeBuffer> rings = new System.Collections.Generic.List<ExclusiveNativeBuffer>(); // a snapshot does not keep its ring alive

        static TestImages()
        {
            new Random(7).NextBytes(blocks);
        }

        public static uint Print(int x, int y)
        {
            x = (x % W + W) % W;
            y = (y % H + H) % H;
            uint g = blocks[(y / 8) * (W / 8) + x / 8];
            return 0xFF000000 | g << 16 | g << 8 | g;
        }

        public static unsafe void Fill(ExclusiveNativeBuffer b, int fromLine, int toLine, Func<int, int, uint> pixel)
        {
            b.Lock();
            for (int y = fromLine; y < toLine; y++)
            {
                uint* line = (uint*)((byte*)b.MemoryPtr + ((y + b.TopLine) & (long)b.CircularRowsMask) * b.Stride);
                for (int x = 0; x < b.Width; x++) line[x] = pixel(x, y);
            }
            b.Unlock();
        }

        public static ExclusiveNativeBuffer Reference()
        {
            var r = new ExclusiveNativeBuffer(0, W, 4 * H, false) { ColumnsInUse = W, RowsInUse = H };
            Fill(r, -Extra, 4 * H + Extra, Print);
            return r;
        }

        /// <summary> live pixel (x + sx, y + sy) = reference pixel (x, y); spot: a red square (x, y, size) </summary>
        public static ExclusiveNativeSnapshootBuffer Live(int sx, int sy, int spotX = -1, int spotY = 0, int spotSize = 0)
        {
            var ring = new ExclusiveNativeBuffer(0, W, 1024, true) { ColumnsInUse = W };
            rings.Add(ring);
            Fill(ring, 0, 1024, (x, y) => x >= spotX + sx && x < spotX + sx + spotSize && y - 256 >= spotY + sy && y - 256 < spotY + sy + spotSize
                ? 0xFFFF0000 : Print(x - sx, y - 256 - sy));
            var live = ring.CreateCircularSnapShot(256, H);
            live.ColumnsInUse = W;
            return live;
        }
    }
}
