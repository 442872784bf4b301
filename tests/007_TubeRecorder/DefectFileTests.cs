/*
 * Writes a small defect recording to a temporary folder and reads it back through the defect file
 * and its index file. Live pixels come from a 64-row ring buffer, and each value encodes its own
 * column and ring row; reference pixels encode a reference number along with their position. That
 * lets every assertion recompute the exact value expected at a given offset. WriteRecording is
 * public and static, so the pixel helpers and constants can be reused outside this class.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Native;
using TubeRecorder.DefectFile;
using TubeRecorder.DefectFile.Index;
using TubeSpeedAlgorithms;
using Xunit;

namespace Tests
{
    public class DefectFileTests
    {
        /// <summary>
        /// RegX and RegY are the registration offsets passed with every entry; SnapshotTop is the
        /// ring row at which the snapshot starts.
        /// </summary>
        public const int RegX = 2, RegY = 3, SnapshotTop = 50;
        /// <summary>
        /// Puts k in the bits from 20 up, y in bits 8 to 15 and x in the low byte, so RefPixel(2,
        /// 1, 1) is 0x200101.
        /// </summary>
        public static int RefPixel(int k, int x, int y) { return 0x100000 * k + (y << 8) + x; }
        /// <summary>
        /// Every value fits in 24 bits, so it survives being stored as a three-byte live pixel.
        /// </summary>
        public static int LivePixel(int x, int ringRow) { return 0xA00000 | (ringRow << 8) | x; }
        /// <summary>
        /// Maps an image row to its ring row, wrapping at 64: for y = 20, 20 + 3 + 50 = 73 and 73
        /// &amp; 63 = 9, while y = 5 gives 58.
        /// </summary>
        public static int RingRow(int y) { return (y + RegY + SnapshotTop) & 63; }

        static ExclusiveNativeBuffer Reference(int k)
        {
            // The buffer allocates 64 by 32 pixels, but only the 60 by 30 area in use is filled,
            // and rows are addressed through Stride.
            var reference = new ExclusiveNativeBuffer(0, 64, 32, false) { ColumnsInUse = 60, RowsInUse = 30 };
            reference.Lock();
            for (int y = 0; y < 30; y++)
                for (int x = 0; x < 60; x++)
                    Marshal.WriteInt32(reference.MemoryPtr, y * reference.Stride + x * 4, RefPixel(k, x, y));
            reference.Unlock();
            return reference;
        }

        /// <summary>
        /// Recording "roll" in a new folder: entries 0 reference, 1 and 2 defects, 3 reference, 4 defect. Each defect holds two blobs
        /// taken from a ring buffer snapshot across its wrap: 4x3 rectangle at (5, 5) on a feature, L at (30..35, 15..20).
        /// </summary>
        public static string WriteRecording()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tdf_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Each ring row holds LivePixel values for its own row, so a snapshot starting at row
            // 50 that is 30 rows tall runs across the wrap from 63 back to 0.
            var ring = new ExclusiveNativeBuffer(0, 64, 64, true) { ColumnsInUse = 64, RowsInUse = 64 };
            ring.Lock();
            for (int row = 0; row < 64; row++)
                for (int x = 0; x < 64; x++)
                    Marshal.WriteInt32(ring.MemoryPtr, row * ring.Stride + x * 4, LivePixel(x, row));
            ring.Unlock();
            var snapshot = ring.CreateCircularSnapShot(SnapshotTop, 30);
            var features = BlobFilterTests.ByteMap(60, 30, 6, 6, 6, 6);
            // These two non-zero cells become the two defective lanes of each defect entry; the
            // read test finds real lane 5 with 4 defective pixels.
            var results = new int[8, 32];
            results[0, 3] = 17;
            results[1, 5] = 4;
            var areas = Enumerable.Repeat(1000, 32).ToArray();
            using (var filter = new nqBlobFilter(60, 30, 1))
            using (var file = new nqDefectFile(32, 8, dir, "roll", 100, nqReferenceEntryPixelFormat.refBGRA, 4, 64, 32))
            {
                // The first map draws the 4 by 3 rectangle, and the second map, the L, has its
                // stem at x = 30 from rows 15 to 20 and its foot on row 20 from x = 31 to 35.
                Assert.Equal(2, filter.ApplyInPlace(BlobFilterTests.ByteMap(60, 30, 5, 5, 8, 7, 30, 15, 30, 20, 31, 20, 35, 20)));
                // The first call and the call whose reference changes to Reference(2) each also
                // write a reference entry, which yields five entries from three calls.
                file.DefectFileCreateInspectionEntry(1000, 7, RegX, RegY, 1.0, 0.8, Reference(1), 10, 1, snapshot, features, filter, results, areas);
                file.DefectFileCreateInspectionEntry(1100, 8, RegX, RegY, 1.0, 0.8, Reference(1), 10, 1, snapshot, features, filter, results, areas);
                file.DefectFileCreateInspectionEntry(1200, 9, RegX, RegY, 1.0, 0.8, Reference(2), 20, 2, snapshot, features, filter, results, areas);
            }
            return dir;
        }

        static int Live(nqDefectFile.EntryData.Blob blob, int i)
        {
            // The visual data holds NumberOfRleBlocks 4-byte blocks, followed by 3-byte live
            // pixels; this reads pixel i in little-endian order.
            IntPtr p = blob.VisualDataStream + blob.NumberOfRleBlocks * 4 + i * 3;
            return Marshal.ReadByte(p) | (Marshal.ReadByte(p, 1) << 8) | (Marshal.ReadByte(p, 2) << 16);
        }

        [Fact]
        public void DefectFile_RoundTripReturnsHeaderEntriesBlobsAndReference()
        {
            string dir = WriteRecording();
            using (var file = new nqDefectFile(dir, "roll"))
            {
                Assert.Equal(5UL, file.TotalNumberOfEntries);
                Assert.Equal(2UL, file.NumberOfReferenceEntries);
                Assert.Equal(3UL, file.NumberOfDefectEntries);
                Assert.Equal(4U, file.NumberOfActiveLanes);
                // The stored reference covers only the used 60 by 30 area at 4 bytes per BGRA
                // pixel, not the 64 by 32 allocation.
                Assert.Equal(60U * 30 * 4, file.MaxSizeOfStoredReferenceData);
                // The total size reported by the header must equal the file length on disk.
                Assert.Equal((ulong)new FileInfo(file.FileName).Length, file.TotalSize);

                Assert.True(file.GotoAndReadEntry(1));
                var entry = file.CurrentEntry;
                Assert.Equal(nqDefectFileEntryType.dfeDefect, entry.Type);
                Assert.Equal(1000UL, entry.CurrentProcessedLine);
                Assert.Equal(7UL, entry.CurrentRepeatNumber);
                Assert.Equal(RegY, entry.RegY);
                Assert.Equal(2U, entry.NumberOfStoredBlobs);
                Assert.Equal(2U, entry.NumberOfDefectiveLanes);
                entry.CurrentLane.SelectIndexedPosition(1);
                Assert.Equal(5, entry.CurrentLane.RealLaneNumber);
                Assert.Equal(4U, entry.CurrentLane.NumberOfDefectivePixels);
                // The reference pointer of a defect entry gives the pixels of reference 1, checked
                // here at its last used pixel.
                Assert.Equal(RefPixel(1, 59, 29), Marshal.ReadInt32(entry.ReferenceDataPtr, (29 * 60 + 59) * 4));

                entry.GotoAndReadBlobHeader(0);
                var blob = entry.CurrentBlob;
                // A 4 by 3 rectangle gives 12 defect pixels, all of which are also stored as live
                // pixels.
                Assert.Equal(new[] { 5, 5, 8, 7, 12, 12 }, new[] { blob.Left, blob.Top, blob.Right, blob.Bottom, blob.NumberOfDefectPixels, blob.NumberOfLivePixels });
                Assert.Equal(nqDefectBlobFlags.dbfHasPosition | nqDefectBlobFlags.dbfHasDefectPixels | nqDefectBlobFlags.dbfHasLivePixels | nqDefectBlobFlags.dbfInForeground, blob.DefectFlags);
                // A live pixel is sampled shifted by RegX in x and by RegY plus SnapshotTop in
                // rows, so pixel (5, 5) reads ring column 7 and row 58.
                Assert.Equal(LivePixel(5 + RegX, RingRow(5)), Live(blob, 0));
                entry.GotoAndReadBlobHeader(1);
                // The L has 6 stem pixels and 5 foot pixels, 11 in all, and one RLE block for each
                // of its rows 15 to 20.
                Assert.Equal(new[] { 30, 15, 35, 20, 11, 6 }, new[] { blob.Left, blob.Top, blob.Right, blob.Bottom, blob.NumberOfLivePixels, blob.NumberOfRleBlocks });
                Assert.True(blob.DefectFlags.HasFlag(nqDefectBlobFlags.dbfInBackground));
                // The last live pixel (35, 20) lies past the ring's wrap, at row 9.
                Assert.Equal(LivePixel(35 + RegX, RingRow(20)), Live(blob, 10));

                // a reference read after a defect entry of it is the reference again
                file.GotoAndReadEntry(0);
                Assert.True(file.CurrentEntry.IsReference);
                Assert.Equal(60U, file.CurrentEntry.ReferenceColumnsInUse);
                file.GotoAndReadEntry(4);
                Assert.Equal(9UL, file.CurrentEntry.CurrentRepeatNumber);
                // The stored reference is packed at 60 columns, so pixel (1, 1) sits at (60 + 1) *
                // 4 and not at the 64-pixel buffer stride.
                Assert.Equal(RefPixel(2, 1, 1), Marshal.ReadInt32(file.CurrentEntry.ReferenceDataPtr, (60 + 1) * 4));
                for (ulong i = 0; i < 5; i++)
                {
                    file.GotoAndReadEntry(i);
                    // Entries 0 and 3 are references, and each carries the repeat number of the
                    // defect entry that follows it.
                    Assert.Equal(new object[] { i, i % 3 == 0, new ulong[] { 7, 7, 8, 9, 9 }[i] }, new object[] { file.CurrentEntry.CurrentEntryNumber, file.CurrentEntry.IsReference, file.CurrentEntry.CurrentRepeatNumber });
                }
            }
            using (var index = new nqDefectIndexFile(dir, "roll"))
            {
                Assert.Equal(5UL, index.TotalNumberOfEntries);
                Assert.True(index.GotoAndRead(4));
                // The index entry for entry 4 points back to reference entry 3.
                Assert.Equal(new object[] { nqDefectFileEntryType.dfeDefect, 3U, 4UL }, new object[] { index.CurrentEntry.Type, index.CurrentEntry.CurrentReferenceNumber, index.CurrentEntry.CurrentEntryNumber });
            }
            // an index header larger than the header buffer is refused, not read past the buffer
            File.WriteAllBytes(Path.Combine(dir, "large.tdi"), BitConverter.GetBytes(1000).Concat(new byte[996]).ToArray());
            // Assert.Throws passes only when the exact type Exception is thrown, not a subclass.
            Assert.Throws<Exception>(() => new nqDefectIndexFile(dir, "large"));
            Directory.Delete(dir, true);
        }
    }
}
