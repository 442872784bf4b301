using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TubeSpeedAlgorithms
{
    /// <summary>
    /// Blob filter engine behind nqBlobFilter (its state lives in unmanaged memory, nqBlobFilter holds it by pointer).
    /// Apply labels the 8-connected hot pixels of a defect map (border pixels are left alone), drops noise blobs
    /// smaller than the exclusion size in both directions, joins blobs with pixels whose gap is below the splash size
    /// in both directions into one blob (a splash), keeps the blobs that pass the size filter (coupled: width and height reach
    /// the minimum, else one of them; none above the maximum) and the area sub-filter (some window of MinArea size,
    /// reduced to the blob, holds MinAreaHotPixels..MaxAreaHotPixels hot pixels at MinAreaDensity..MaxAreaDensity),
    /// clears the pixels of the dropped ones and numbers the kept blobs from 1 in raster order.
    /// Blob record: 22-byte header (u16 flags, i32 defect pixels, i32 rle blocks, i32 live pixels, u16 left, top,
    /// right, bottom), then the rle blocks (u16 skipped pixels, u16 blob pixels) over the bounding box row by row,
    /// then B, G, R of the live pixel under every blob pixel in the same order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct BlobsFiltering
    {
        public struct Blob
        {
            public int Left, Top, Right, Bottom, Pixels, Flags;
        }

        // nqDefectBlobFlags (TubeRecorder)
        const int HasDefectPixels = 0x0002, HasLivePixels = 0x0004, InBackground = 0x0008, InForeground = 0x0010;
        public const int RecordHeaderSize = 22;

        public int MaxImageWidth, MaxImageHeight, BytesPerPixel;
        public bool CoupledSizeFiltering, AreaSubFilterEnabled;
        public int MinBlobWidth, MinBlobHeight, MinBlobExclusionWidth, MinBlobExclusionHeight, MinBlobSplashWidth, MinBlobSplashHeight, MaxBlobWidth, MaxBlobHeight;
        public int MinAreaWidth, MinAreaHeight, MinAreaHotPixels, MinAreaDensityInPercent, MaxAreaHotPixels, MaxAreaDensityInPercent;
        public int BlobCount;
        int columns, mapStride, blobCapacity;
        int* labels;
        Blob* blobs;

        public static BlobsFiltering* Create(int aMaxImageWidth, int aMaxImageHeight, int aBytesPerPixel)
        {
            BlobsFiltering* f = (BlobsFiltering*)Marshal.AllocHGlobal(sizeof(BlobsFiltering));
            *f = new BlobsFiltering { MaxImageWidth = aMaxImageWidth, MaxImageHeight = aMaxImageHeight, BytesPerPixel = aBytesPerPixel, CoupledSizeFiltering = true,
                MinBlobWidth = 1, MinBlobHeight = 1, MaxBlobWidth = aMaxImageWidth, MaxBlobHeight = aMaxImageHeight,
                MinAreaWidth = 1, MinAreaHeight = 1, MaxAreaHotPixels = aMaxImageWidth * aMaxImageHeight, MaxAreaDensityInPercent = 100 };
            f->labels = (int*)Marshal.AllocHGlobal((IntPtr)(4L * aMaxImageWidth * aMaxImageHeight));
            return f;
        }

        public static void Delete(BlobsFiltering* f)
        {
            Marshal.FreeHGlobal((IntPtr)f->labels);
            Marshal.FreeHGlobal((IntPtr)f->blobs);
            Marshal.FreeHGlobal((IntPtr)f);
        }

        bool Hot(byte* aMap, int x, int y)
        {
            byte* p = aMap + y * mapStride + x * BytesPerPixel;
            for (int i = 0; i < BytesPerPixel; i++)
                if (p[i] != 0)
                    return true;
            return false;
        }

        static int Find(List<int> p, int a)
        {
            while (p[a] != a)
                a = p[a] = p[p[a]];
            return a;
        }

        static int Union(List<int> p, int a, int b)
        {
            a = Find(p, a);
            b = Find(p, b);
            if (a > b) { int t = a; a = b; b = t; }
            p[b] = a;
            return a;
        }

        static void Add(ref Blob b, int x, int y, int pixels)
        {
            if (b.Pixels == 0) { b.Left = b.Right = x; b.Top = b.Bottom = y; }
            b.Left = Math.Min(b.Left, x); b.Right = Math.Max(b.Right, x);
            b.Top = Math.Min(b.Top, y); b.Bottom = Math.Max(b.Bottom, y);
            b.Pixels += pixels;
        }

        public int Apply(int aColumns, int aRows, int aStride, byte* aMap, byte* aFeatureMap)
        {
            int w = columns = Math.Min(aColumns, MaxImageWidth), h = Math.Min(aRows, MaxImageHeight);
            mapStride = aStride;
            BlobCount = 0;
            var parent = new List<int> { 0 };
            int[] neighbours = { -1, -w - 1, -w, -w + 1 };
            for (int i = 0; i < w * h; i++)
                labels[i] = 0;
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                    if (Hot(aMap, x, y))
                    {
                        int* p = labels + y * w + x;
                        foreach (int n in neighbours)
                            if (p[n] != 0)
                                *p = *p == 0 ? Find(parent, p[n]) : Union(parent, *p, p[n]);
                        if (*p == 0)
                            parent.Add(*p = parent.Count);
                    }

            // raw blobs (roots are in raster order of their top row)
            var raw = new Blob[parent.Count];
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                    if (labels[y * w + x] != 0)
                        Add(ref raw[labels[y * w + x] = Find(parent, labels[y * w + x])], x, y, 1);

            // noise exclusion; splashes: blobs with pixels less than the splash size apart join
            var roots = new List<int>();
            var group = new List<int>();
            var excluded = new bool[raw.Length];
            for (int r = 0; r < raw.Length; r++)
            {
                group.Add(r);
                excluded[r] = raw[r].Pixels == 0 || (raw[r].Right - raw[r].Left + 1 < MinBlobExclusionWidth && raw[r].Bottom - raw[r].Top + 1 < MinBlobExclusionHeight);
                if (!excluded[r])
                    roots.Add(r);
            }
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int r = labels[y * w + x];
                    for (int dy = Math.Max(1 - y, -MinBlobSplashHeight); dy <= 0 && !excluded[r]; dy++)
                        for (int dx = Math.Max(1 - x, -MinBlobSplashWidth); dx <= (dy < 0 ? Math.Min(w - 2 - x, MinBlobSplashWidth) : -1); dx++)
                        {
                            int q = labels[(y + dy) * w + x + dx];
                            if (q != r && !excluded[q])
                                Union(group, r, q);
                        }
                }
            var member = new int[raw.Length];
            var grouped = new Blob[raw.Length];
            foreach (int r in roots)
            {
                int g = member[r] = Find(group, r);
                Add(ref grouped[g], raw[r].Left, raw[r].Top, raw[r].Pixels);
                Add(ref grouped[g], raw[r].Right, raw[r].Bottom, 0);
            }

            // size and area filters, numbering from 1
            var number = new int[raw.Length];
            foreach (int g in roots)
            {
                Blob b = grouped[g];
                int bw = b.Right - b.Left + 1, bh = b.Bottom - b.Top + 1;
                bool keep = g == member[g] && (CoupledSizeFiltering ? bw >= MinBlobWidth && bh >= MinBlobHeight : bw >= MinBlobWidth || bh >= MinBlobHeight)
                    && bw <= MaxBlobWidth && bh <= MaxBlobHeight && (!AreaSubFilterEnabled || AreaPasses(b, g, member));
                if (!keep)
                    continue;
                if (BlobCount == blobCapacity)
                {
                    IntPtr size = (IntPtr)(sizeof(Blob) * (blobCapacity = blobCapacity * 2 + 16));
                    blobs = (Blob*)(blobs == null ? Marshal.AllocHGlobal(size) : Marshal.ReAllocHGlobal((IntPtr)blobs, size));
                }
                blobs[BlobCount] = b;
                number[g] = ++BlobCount;
            }
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int* p = labels + y * w + x;
                    if (*p != 0 && (*p = number[member[*p]]) == 0)
                        for (int i = 0; i < BytesPerPixel; i++)
                            aMap[y * mapStride + x * BytesPerPixel + i] = 0;
                }
            for (int k = 0; k < BlobCount; k++)
                blobs[k].Flags = aFeatureMap == null ? 0 : Classify(k + 1, aFeatureMap);
            return BlobCount;
        }

        bool AreaPasses(Blob b, int g, int[] member)
        {
            int bw = b.Right - b.Left + 1, bh = b.Bottom - b.Top + 1;
            int ww = Math.Max(1, Math.Min(MinAreaWidth, bw)), wh = Math.Max(1, Math.Min(MinAreaHeight, bh));
            long lo = Math.Max(MinAreaHotPixels, ((long)MinAreaDensityInPercent * ww * wh + 99) / 100);
            long hi = Math.Min(MaxAreaHotPixels, (long)MaxAreaDensityInPercent * ww * wh / 100);
            var sum = new int[(bw + 1) * (bh + 1)];
            for (int y = 0; y < bh; y++)
                for (int x = 0; x < bw; x++)
                {
                    int l = labels[(b.Top + y) * columns + b.Left + x];
                    sum[(y + 1) * (bw + 1) + x + 1] = sum[y * (bw + 1) + x + 1] + sum[(y + 1) * (bw + 1) + x] - sum[y * (bw + 1) + x] + (l != 0 && member[l] == g ? 1 : 0);
                }
            for (int y = 0; y + wh <= bh; y++)
                for (int x = 0; x + ww <= bw; x++)
                {
                    int c = sum[(y + wh) * (bw + 1) + x + ww] - sum[y * (bw + 1) + x + ww] - sum[(y + wh) * (bw + 1) + x] + sum[y * (bw + 1) + x];
                    if (c >= lo && c <= hi)
                        return true;
                }
            return false;
        }

        int Classify(int aBlob, byte* aFeatureMap)
        {
            Blob b = blobs[aBlob - 1];
            for (int y = b.Top; y <= b.Bottom; y++)
                for (int x = b.Left; x <= b.Right; x++)
                    if (labels[y * columns + x] == aBlob && Hot(aFeatureMap, x, y))
                        return InForeground;
            return InBackground;
        }

        public void CheckDimensions(int aWidth, int aHeight)
        {
            MinBlobWidth = Math.Min(MinBlobWidth, aWidth - 1);
            MinBlobHeight = Math.Min(MinBlobHeight, aHeight - 1);
            MinAreaHotPixels = Math.Min(MinAreaHotPixels, aWidth * aHeight / 100 * MinAreaDensityInPercent - 1);
        }

        public bool GetBounds(int aBlob, out Blob b)
        {
            b = aBlob >= 1 && aBlob <= BlobCount ? blobs[aBlob - 1] : default(Blob);
            return aBlob >= 1 && aBlob <= BlobCount;
        }

        /// <summary>Largest record the blob can need (0 for an unknown blob).</summary>
        public long MaxRecordSize(int aBlob)
        {
            return GetBounds(aBlob, out Blob b) ? RecordHeaderSize + 8L * (b.Right - b.Left + 2) * (b.Bottom - b.Top + 1) : 0;
        }

        /// <summary>
        /// Writes the record of a blob; live row of map row y: (y + aRegY + aTopLine) &amp; aRowsMask, column x + aRegX, 4 bytes a pixel.
        /// Live pixels are kept only when the blob has at most aMaxLivePixels pixels. Returns the bytes written, 0 for an unknown blob.
        /// </summary>
        public int WriteBlob(byte* aDst, byte* aLive, int aLiveStride, int aTopLine, int aRowsMask, int aRegX, int aRegY, ushort aFlags, int aBlob, int aMaxLivePixels, byte* aFeatureMap)
        {
            if (!GetBounds(aBlob, out Blob b))
                return 0;
            int flags = aFlags | (aFeatureMap == null ? b.Flags : Classify(aBlob, aFeatureMap));
            if ((flags & HasDefectPixels) == 0 || b.Pixels > aMaxLivePixels)
                flags &= ~HasLivePixels;
            ushort* rle = (ushort*)(aDst + RecordHeaderSize);
            int blocks = 0, skip = 0, run = 0, live = 0;
            for (int y = b.Top; y <= b.Bottom && (flags & HasDefectPixels) != 0; y++)
                for (int x = b.Left; x <= b.Right; x++)
                {
                    bool inBlob = labels[y * columns + x] == aBlob;
                    if (run == ushort.MaxValue || (run > 0 && !inBlob) || skip == ushort.MaxValue)
                    {
                        rle[2 * blocks] = (ushort)skip;
                        rle[2 * blocks++ + 1] = (ushort)run;
                        skip = run = 0;
                    }
                    if (inBlob) run++; else skip++;
                }
            if (run > 0)
            {
                rle[2 * blocks] = (ushort)skip;
                rle[2 * blocks++ + 1] = (ushort)run;
            }
            byte* px = (byte*)(rle + 2 * blocks);
            for (int y = b.Top; y <= b.Bottom && (flags & HasLivePixels) != 0; y++)
                for (int x = b.Left; x <= b.Right; x++)
                    if (labels[y * columns + x] == aBlob)
                    {
                        byte* s = aLive + (long)((y + aRegY + aTopLine) & aRowsMask) * aLiveStride + (x + aRegX) * 4;
                        *(px++) = s[0];
                        *(px++) = s[1];
                        *(px++) = s[2];
                        live++;
                    }
            *(ushort*)aDst = (ushort)flags;
            int* mi = (int*)(aDst + 2);
            *(mi++) = b.Pixels;
            *(mi++) = blocks;
            *(mi++) = live;
            ushort* mp = (ushort*)mi;
            *(mp++) = (ushort)b.Left;
            *(mp++) = (ushort)b.Top;
            *(mp++) = (ushort)b.Right;
            *(mp++) = (ushort)b.Bottom;
            return (int)(px - aDst);
        }
    }
}
