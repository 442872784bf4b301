/*
 * Builds a small roll history by setting per-image, per-lane defect types and then closing each
 * repeat, and checks the counters, label-line lookups and defect intervals that result. Roll() is
 * the shared fixture: two inspected repeats of two images over three lanes, followed by one repeat
 * counted with inspection off. A copy made with CopyFrom must report exactly the same values as
 * its source. The remaining tests cover label lines past the capacity, the state Clear() leaves
 * behind, and the PDF report drawn from the fixture.
 */
using System.IO;
using System.Linq;
using TubePDF;
using TubePDFHistory;
using TubeSystem;
using Xunit;
using RDT = TubePDFHistory.PdfRollDefectHistory.RollDefectTypes;

namespace Tests
{
    public class PdfRollDefectHistoryTests
    {
        // Per repeat as 008 OutputInspectionResults/processNewStripes: Set per image and lane, then IncrementRepeatAndLabelCounters
        static PdfRollDefectHistory Roll()
        {
            PdfRollDefectHistory h = new PdfRollDefectHistory(100, 4);
            h.Clear();
            // Each matrix is one repeat, indexed [image, lane]; lane 2 is LaneDisabled throughout,
            // and each repeat's images become the next two label lines.
            RDT[][,] repeats = {
                new RDT[,] { { RDT.NoDefect, RDT.NoDefect, RDT.LaneDisabled }, { RDT.NoDefect, RDT.Defect, RDT.LaneDisabled } },
                new RDT[,] { { RDT.Defect, RDT.Defect, RDT.LaneDisabled }, { RDT.NoDefect, RDT.Defect, RDT.LaneDisabled } } };
            foreach (RDT[,] repeat in repeats)
            {
                for (int img = 0; img < 2; img++)
                    for (int lane = 0; lane < 3; lane++)
                        h.Set(img, lane, repeat[img, lane]);
                // Closes the repeat for two images over lanes 0 and 1, so lane 2 never adds to the
                // label counters.
                h.IncrementRepeatAndLabelCounters(2, new[] { 0, 1 }, false);
            }
            h.IncrementRepeatAndLabelCounters(2, new[] { 0, 1 }, true); // inspection off, labels counted as bad
            return h;
        }

        static string Intervals(PdfRollDefectHistory h, RDT type, int lane)
        {
            return string.Join(",", h.GetRollDefectIntervals(type, lane).Select(i => i.Start + "-" + i.Stop));
        }

        [Fact]
        public void History_CountsRepeatsLabelsAndIntervals_AndCopies()
        {
            PdfRollDefectHistory h = Roll();
            PdfRollDefectHistory copy = new PdfRollDefectHistory(100, 4);
            copy.CopyFrom(h);
            foreach (PdfRollDefectHistory x in new[] { h, copy })
            {
                Assert.Equal(new[] { 3, 3, 0, 6, 12, 8, 4 }, new[] { x.RepeatCounterTotal, x.DefectiveRepeatCounterTotal, x.GoodRepeatCounterTotal, x.LabelLineCounter, x.LabelCounterTotal, x.DefectiveLabelCounterTotal, x.GoodLabelCounterTotal });
                Assert.Equal(new[] { 6, 3, 0 }, new[] { x.GetLabelCounterOfLane(1), x.GetDefectiveLabelCounterOfLane(1), x.GetLabelCounterOfLane(2) });
                Assert.Equal(RDT.Defect, x.Get(2, 0));
                Assert.Equal("1-3", Intervals(x, RDT.Defect, 1));
                Assert.Equal("2-2", Intervals(x, RDT.Defect, 0));
                Assert.Equal("0-3", Intervals(x, RDT.LaneDisabled, 2));
                Assert.Equal("4-5", Intervals(x, RDT.InspectionDisabled, 0));
            }
            // Both interval ends count, so 1-3 is three label lines long.
            Assert.Equal(3, h.GetRollDefectIntervals(RDT.Defect, 1)[0].Length);
        }

        [Fact]
        public void History_BeyondCapacity_IsIgnored_AndClearStartsANewRoll()
        {
            PdfRollDefectHistory h = new PdfRollDefectHistory(3, 1);
            h.Clear();
            h.Set(0, 0, RDT.Defect);
            h.IncrementRepeatAndLabelCounters(2, new[] { 0 }, false);
            h.Set(1, 0, RDT.Defect); // label line 3 > capacity
            h.Set(0, 0, RDT.Defect);
            h.IncrementRepeatAndLabelCounters(2, new[] { 0 }, false);
            Assert.Equal(new[] { 2, 2 }, new[] { h.DefectiveRepeatCounterTotal, h.DefectiveLabelCounterTotal });
            Assert.Equal(RDT.InvalidLabelLineRequested, h.Get(3, 0));
            Assert.Equal("0-0,2-2", Intervals(h, RDT.Defect, 0));

            h.Clear();
            Assert.Equal(new[] { 0, 0, 0 }, new[] { h.RepeatCounterTotal, h.LabelLineCounter, h.GetDefectiveLabelCounterOfLane(0) });
            // After Clear, a line that has not been set again reads as InspectionDisabled.
            Assert.Equal(RDT.InspectionDisabled, h.Get(0, 0));
            h.Set(0, 0, RDT.Defect); // repeat 0 again: a defective repeat of the new roll
            // Set alone raises the defective repeat count, before IncrementRepeatAndLabelCounters
            // is called.
            Assert.Equal(1, h.DefectiveRepeatCounterTotal);
        }

        [Fact]
        public void Report_IsWrittenToReportsFolder_WithHatchedIntervalsAndOneSymbolPerDefect()
        {
            Directory.CreateDirectory(nqDirectory.pathReports);
            PdfRollDefectHistory h = Roll();
            string report = nqPdfReportCreator.CreatePdfReport(h, "Job 1", "7");
            // The returned path must resolve to a file directly inside the reports folder.
            Assert.Equal(Path.GetFullPath(Path.Combine(nqDirectory.pathReports, Path.GetFileName(report))), Path.GetFullPath(report));
            PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(report, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            // Collects the operator names from the content stream of the first page; in PDF, B
            // fills and strokes a path, and W* sets an even-odd clipping path.
            string[] ops = PdfSharp.Pdf.Content.ContentReader.ReadContent(document.Pages[0]).OfType<PdfSharp.Pdf.Content.Objects.COperator>().Select(o => o.OpCode.Name).ToArray();
            // The chart draws its content twice (second pass over the bars): 4 defective labels -> 8 filled symbols,
            // 1 inspection-disabled + 1 lane-disabled interval -> 4 hatched (clipped) rectangles
            Assert.Equal(8, ops.Count(o => o == "B"));
            Assert.Equal(4, ops.Count(o => o == "W*"));
            // The report is deleted so that repeated runs do not pile up files.
            File.Delete(report);
        }
    }
}
