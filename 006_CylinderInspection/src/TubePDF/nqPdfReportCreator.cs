using System;
using System.IO;
using Nyquist.Pdf;
using PdfDocument = PdfSharp.Pdf.PdfDocument;
using TubePDFHistory;
using TubeSystem;

namespace TubePDF
{
    /// <summary>
    /// Creates the roll defect report (PDF) of a roll defect history in the reports folder
    /// </summary>
    public static class nqPdfReportCreator
    {
        /// <summary>
        /// Writes the report with job name, roll number, the history's counters and its lane chart
        /// </summary>
        /// <returns>The path of the PDF file written</returns>
        public static string CreatePdfReport(PdfRollDefectHistory rollDefectHistory, string jobName, string rollNumber)
        {
            DateTime now = DateTime.Now;
            string fileName = Path.Combine(nqDirectory.pathReports, string.Format("Report_{0}_{1}_{2:yyyyMMdd_HHmmss}.pdf", jobName, rollNumber, now));

            // Lanes shown: up to the last lane that got a status
            int lanesCount = 1;
            for (int laneID = 0; laneID < rollDefectHistory.MaxNumberOfLanes; laneID++)
                for (int labelLine = 0; labelLine < rollDefectHistory.LabelLineCounter; labelLine++)
                {
                    PdfRollDefectHistory.RollDefectTypes rollDefectType = rollDefectHistory.Get(labelLine, laneID);
                    if (rollDefectType != PdfRollDefectHistory.RollDefectTypes.InspectionDisabled && rollDefectType != PdfRollDefectHistory.RollDefectTypes.InvalidLabelLineRequested)
                        lanesCount = laneID + 1;
                }

            PdfDocument document = new PdfDocument();
            document.Info.Title = "Roll defect report " + jobName + " " + rollNumber;
            PdfPage page = new PdfPage(document);
            page.AddTextLine("Roll defect report");
            page.AddTextLine(string.Format("Job: {0}     Roll: {1}     Created: {2:yyyy-MM-dd HH:mm}", jobName, rollNumber, now));
            page.AddTextLine(string.Format("Repeats: {0}     defective: {1}     good: {2}", rollDefectHistory.RepeatCounterTotal, rollDefectHistory.DefectiveRepeatCounterTotal, rollDefectHistory.GoodRepeatCounterTotal));
            page.AddTextLine(string.Format("Labels: {0}     defective: {1}     good: {2}     label lines: {3}", rollDefectHistory.LabelCounterTotal, rollDefectHistory.DefectiveLabelCounterTotal, rollDefectHistory.GoodLabelCounterTotal, rollDefectHistory.LabelLineCounter));
            page.AddTextLine("Lanes (columns) over label lines (rows): \u25CF defective label, hatched: inspection or lane disabled");
            new PdfRollDefectHistoryChart(page, page.Margin, page.TextBottom + page.Margin / 2, page.Width - 2 * page.Margin, page.Height - page.TextBottom - 1.5 * page.Margin, lanesCount, rollDefectHistory);
            page.DrawPageContent();
            document.Save(fileName);
            return fileName;
        }
    }
}
