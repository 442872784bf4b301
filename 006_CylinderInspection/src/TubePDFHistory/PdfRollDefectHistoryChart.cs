/*
 * Draws a roll's defect history as a lane chart on a PDF page, with one column per lane and one
 * row per label line. DrawPageContent asks the history for runs of InspectionDisabled (lane 0
 * only) and LaneDisabled (per lane) through GetRollDefectIntervals and turns each run into a
 * hatched rectangle. It then scans every row and lane with Get and adds a symbol for each Defect
 * cell. Rectangle geometry comes from the base chart's PageOffset, laneSpace and EntryHeight, so a
 * run covering label lines Start..Stop spans Length rows.
 */
using Nyquist.Pdf;
using Nyquist.Pdf.Charts;
using System.Drawing;

namespace TubePDFHistory
{
    /// <summary>
    /// Specific implementation of a lane chart via inheritance: This class does not require a title and requires a roll defect history object to be fully populated.
    /// </summary>
    public class PdfRollDefectHistoryChart : PdfLaneChart
    {
        /// <summary>
        /// Read only by DrawPageContent, which skips all drawing when it is null.
        /// </summary>
        internal PdfRollDefectHistory rollDefectHistory;

        /// <summary>
        /// The history's LabelLineCounter at construction time is passed to the base as the entry
        /// count, and the row loops in DrawPageContent run up to entriesCount. aRollDefectHistory
        /// is dereferenced here, so a null argument throws before the field is set.
        /// </summary>
        public PdfRollDefectHistoryChart(PdfPage aPage, double aPosX, double aPosY, double aWidth, double aHeight, int aLanesCount, PdfRollDefectHistory aRollDefectHistory) : 
            base(aPage, aPosX, aPosY, aWidth, aHeight, aLanesCount, aRollDefectHistory.LabelLineCounter)
        {
            rollDefectHistory = aRollDefectHistory;
        }

        /// <summary>
        /// Call from inside the target pdf page's DrawPageContent
        /// </summary>
        protected override void DrawPageContent(PdfPage pdfPage)
        {
            // Colors used
            Color symbolColor = Color.Black;
            Color backgroundGoodColor = Color.LightGreen;
            float borderWidth = 0.25f; /**< Used for both background rectangle and outer and (optionally) inner symbol border */
            float symbolSize = 3;

            // Data and symbols
            if (rollDefectHistory != null)
            {
                // Retrieve the inspection disabled intervals
                PdfRollDefectHistory.RollDefectInterval[] inspectionDisabledIntervals = rollDefectHistory.GetRollDefectIntervals(PdfRollDefectHistory.RollDefectTypes.InspectionDisabled, 0);
                // Inspection-disabled runs are read from lane 0 only, and each one is drawn across
                // the full width of all lanes. They are added before the defect symbols.
                foreach (PdfRollDefectHistory.RollDefectInterval inspectionDisabledInterval in inspectionDisabledIntervals)
                {
                    AddInspectionDisabledRectangle(pdfPage, inspectionDisabledInterval, Color.Black, 0.25, 10);
                }

                // Retrieve the lane disabled intervals
                for (int laneID = 0; laneID < this.lanesCount; laneID++)
                {
                    // Each lane's own disabled runs are hatched only in that lane's column.
                    PdfRollDefectHistory.RollDefectInterval[] laneDisabledIntervals = rollDefectHistory.GetRollDefectIntervals(PdfRollDefectHistory.RollDefectTypes.LaneDisabled, laneID);
                    foreach (PdfRollDefectHistory.RollDefectInterval laneDisabledInterval in laneDisabledIntervals)
                    {
                        AddLaneDisabledRectangle(pdfPage, laneID, laneDisabledInterval, Color.Black, 0.25, 10);
                    }
                }

                // Add the content
                for (int rowPos = 0; rowPos < entriesCount; rowPos++)
                {
                    for (int colPos = 0; colPos < lanesCount; colPos++)
                    {
                        // Get returns InvalidLabelLineRequested for rows beyond the history's
                        // matrix capacity, so such rows never get a symbol. Only Defect cells are
                        // marked; NoDefect and disabled cells get no symbol.
                        if (rollDefectHistory.Get(rowPos, colPos) == PdfRollDefectHistory.RollDefectTypes.Defect)
                            AddSymbol(pdfPage, colPos, rowPos, symbolSize, borderWidth, symbolColor /*color*/, true);
                    }
                }
            }

            // Draw all these symbols again, along the row, which allows them to overlay the bar next to them.
            if (rollDefectHistory != null)
            {
                // Retrieve the inspection disabled intervals
                PdfRollDefectHistory.RollDefectInterval[] inspectionDisabledIntervals = rollDefectHistory.GetRollDefectIntervals(PdfRollDefectHistory.RollDefectTypes.InspectionDisabled, 0);
                // The second pass adds the same rectangles and symbols in the same order as the
                // first.
                foreach (PdfRollDefectHistory.RollDefectInterval inspectionDisabledInterval in inspectionDisabledIntervals)
                {
                    AddInspectionDisabledRectangle(pdfPage, inspectionDisabledInterval, Color.Black, 0.25, 10);
                }

                // Retrieve the lane disabled intervals
                for (int laneID = 0; laneID < this.lanesCount; laneID++)
                {
                    PdfRollDefectHistory.RollDefectInterval[] laneDisabledIntervals = rollDefectHistory.GetRollDefectIntervals(PdfRollDefectHistory.RollDefectTypes.LaneDisabled, laneID);
                    foreach (PdfRollDefectHistory.RollDefectInterval laneDisabledInterval in laneDisabledIntervals)
                    {
                        AddLaneDisabledRectangle(pdfPage, laneID, laneDisabledInterval, Color.Black, 0.25, 10);
                    }
                }
            // Add the content
                for (int rowPos = 0; rowPos < entriesCount; rowPos++)
                {
                    for (int colPos = 0; colPos < lanesCount; colPos++)
                    {
                        if (rollDefectHistory.Get(rowPos, colPos) == PdfRollDefectHistory.RollDefectTypes.Defect)
                            AddSymbol(pdfPage, colPos, rowPos, symbolSize, borderWidth, symbolColor /*color*/, true);
                    }
                }
            }
        }

        void AddLaneDisabledRectangle(PdfPage pdfPage, int laneID, PdfRollDefectHistory.RollDefectInterval laneDisabledInterval, Color borderColor, double borderWidth, int linePatternStepWidth)
        {
            // Example: laneID 2, Start 4 and Stop 6 give x = PageOffset.X + 2·laneSpace and y =
            // PageOffset.Y + 4·EntryHeight, with a width of one laneSpace and a height of
            // 3·EntryHeight, since Length is Stop + 1 − Start.
            RectangleF area = new RectangleF( (float) (PageOffset.X + (double)laneID * laneSpace), (float)(PageOffset.Y + (double)laneDisabledInterval.Start * EntryHeight), (float)laneSpace, (float)((double)laneDisabledInterval.Length * EntryHeight));
            AddLinePatternFilledRectangle(pdfPage, area, borderColor, borderWidth, linePatternStepWidth);
        }

        void AddInspectionDisabledRectangle(PdfPage pdfPage, PdfRollDefectHistory.RollDefectInterval inspectionDisabledInterval, Color borderColor, double borderWidth, int linePatternStepWidth)
        {
            // Uses the same vertical placement as a lane-disabled run, but starts at PageOffset.X
            // and spans lanesCount·laneSpace. For example, 3 lanes give a width of 3·laneSpace,
            // covering every column.
            RectangleF area = new RectangleF((float)(PageOffset.X), (float)(PageOffset.Y + (double)inspectionDisabledInterval.Start * EntryHeight), (float)((double)lanesCount * laneSpace), (float)((double)inspectionDisabledInterval.Length * EntryHeight));
            AddLinePatternFilledRectangle(pdfPage, area, borderColor, borderWidth, linePatternStepWidth);
        }
    }
}
