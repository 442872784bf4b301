/*
 * Opens a recording written by the DefectFileTests helpers and browses it with nqRollMapExplorer.
 * The test checks how entries are classified, and how the reference, defect, mask and blob bitmaps
 * are built pixel by pixel against the values the helpers compute. It then checks that the
 * library's example, run with empty names, fails.
 */
using System;
using System.IO;
using TubeExplorer;
using Xunit;
using static Tests.DefectFileTests;

namespace Tests
{
    public class RollMapExplorerTests
    {
        /// <summary>
        /// Drops the alpha byte, so colours compare as 0xRRGGBB.
        /// </summary>
        static int Rgb(System.Drawing.Bitmap bitmap, int x, int y) { return bitmap.GetPixel(x, y).ToArgb() & 0xFFFFFF; }

        [Fact]
        public void RollMapExplorer_ListsEntriesAndRendersReferenceAndDefectImages()
        {
            string dir = WriteRecording();
            using (var rme = new nqRollMapExplorer(dir, "roll"))
            {
                var types = new[] { nqRollMapExplorer.EntryType.Reference, nqRollMapExplorer.EntryType.Defect, nqRollMapExplorer.EntryType.Defect, nqRollMapExplorer.EntryType.Reference, nqRollMapExplorer.EntryType.Defect };
                Assert.Equal(types, rme.GetEntries());
                // A second call must return the same list as the first.
                Assert.Equal(types, rme.GetEntries());
                // The defect and reference index lists follow the entry types: defects at 1, 2 and
                // 4, references at 0 and 3.
                Assert.Equal(new ulong[] { 1, 2, 4 }, rme.GetDefectiveEntries());
                Assert.Equal(new ulong[] { 0, 3 }, rme.GetReferenceEntries());

                rme.GotoAndReadEntry(0);
                var reference = rme.CurrentEntry.DefectBitmapReference;
                Assert.Equal(new[] { 60, 30 }, new[] { reference.Width, reference.Height });
                Assert.Equal(RefPixel(1, 59, 29), Rgb(reference, 59, 29));

                rme.GotoAndReadEntry(1);
                var entry = rme.CurrentEntry;
                // In the defect image, live pixels are shifted by RegX and take their rows from
                // RingRow. At (31,15) the pixel is taken from reference 1.
                Assert.Equal(LivePixel(5 + RegX, RingRow(5)), Rgb(entry.DefectBitmapImage, 5, 5));
                Assert.Equal(LivePixel(35 + RegX, RingRow(20)), Rgb(entry.DefectBitmapImage, 35, 20));
                Assert.Equal(RefPixel(1, 31, 15), Rgb(entry.DefectBitmapImage, 31, 15));
                // The reference-with-mask image marks masked pixels red. The mask itself is white
                // at (8,7) and black at (9,7).
                Assert.Equal(0xFF0000, Rgb(entry.DefectBitmapReferenceWithMask, 30, 15));
                Assert.Equal(RefPixel(1, 4, 5), Rgb(entry.DefectBitmapReferenceWithMask, 4, 5));
                Assert.Equal(0xFFFFFF, Rgb(entry.DefectBitmapMask, 8, 7));
                Assert.Equal(0, Rgb(entry.DefectBitmapMask, 9, 7));

                entry.SelectBlob(1);
                // Blob 1 has its own 6x6 live bitmap. Its top-left pixel comes from live x 30 +
                // RegX, and the pixel beside it is black.
                Assert.Equal(new[] { 6, 6 }, new[] { entry.CurrentBlob.LiveDefectBitmap.Width, entry.CurrentBlob.LiveDefectBitmap.Height });
                Assert.Equal(LivePixel(30 + RegX, RingRow(15)), Rgb(entry.CurrentBlob.LiveDefectBitmap, 0, 0));
                Assert.Equal(0, Rgb(entry.CurrentBlob.LiveDefectBitmap, 1, 0));
            }
            // The recording directory is removed only after the explorer has been disposed.
            Directory.Delete(dir, true);

            // the library's example opens a recording with empty names: there is none
            Assert.ThrowsAny<Exception>(() => new TubeExplorerDoc.nqRollMapExplorerExample().Test());
        }
    }
}
