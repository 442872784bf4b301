using System.Drawing;
using PdfSharp.Drawing;

namespace Nyquist.Pdf.Charts
{
    /// <summary>
    /// Chart of lanes side by side (columns, numbered on top) with one row per entry; derived classes draw the content in DrawPageContent
    /// </summary>
    public abstract class PdfLaneChart
    {
        const double laneLabelHeight = 12;
        protected int lanesCount;
        protected int entriesCount;
        /// <summary>
        /// Width of one lane
        /// </summary>
        protected double laneSpace;
        double areaHeight;
        protected double EntryHeight { get; private set; }
        /// <summary>
        /// Upper left corner of the first lane's first entry on the page
        /// </summary>
        protected XPoint PageOffset { get; private set; }

        protected PdfLaneChart(PdfPage page, double posX, double posY, double width, double height, int lanesCount, int entriesCount)
        {
            this.lanesCount = lanesCount;
            this.entriesCount = entriesCount;
            laneSpace = width / lanesCount;
            areaHeight = height - laneLabelHeight;
            EntryHeight = areaHeight / System.Math.Max(entriesCount, 1);
            PageOffset = new XPoint(posX, posY + laneLabelHeight);
            page.charts.Add(this);
        }

        internal void Draw(PdfPage page)
        {
            XPen pen = new XPen(XColors.Black, 0.5);
            XFont font = new XFont(PdfPage.FontFamily, 8);
            for (int lane = 0; lane < lanesCount; lane++)
            {
                page.graphics.DrawRectangle(pen, PageOffset.X + lane * laneSpace, PageOffset.Y, laneSpace, areaHeight);
                page.graphics.DrawString((lane + 1).ToString(), font, XBrushes.Black, new XRect(PageOffset.X + lane * laneSpace, PageOffset.Y - laneLabelHeight, laneSpace, laneLabelHeight), XStringFormats.Center);
            }
            DrawPageContent(page);
        }

        protected abstract void DrawPageContent(PdfPage pdfPage);

        /// <summary>
        /// Circle of the given diameter in the middle of the entry of lane col
        /// </summary>
        protected void AddSymbol(PdfPage pdfPage, int col, int row, float size, float borderWidth, Color color, bool filled)
        {
            XRect rect = new XRect(PageOffset.X + (col + 0.5) * laneSpace - size / 2, PageOffset.Y + (row + 0.5) * EntryHeight - size / 2, size, size);
            XPen pen = new XPen(XColor.FromArgb(color.ToArgb()), borderWidth);
            if (filled)
                pdfPage.graphics.DrawEllipse(pen, new XSolidBrush(XColor.FromArgb(color.ToArgb())), rect);
            else
                pdfPage.graphics.DrawEllipse(pen, rect);
        }

        /// <summary>
        /// Rectangle border hatched inside by diagonal lines linePatternStepWidth apart
        /// </summary>
        protected void AddLinePatternFilledRectangle(PdfPage pdfPage, RectangleF area, Color borderColor, double borderWidth, int linePatternStepWidth)
        {
            XGraphics gfx = pdfPage.graphics;
            XPen pen = new XPen(XColor.FromArgb(borderColor.ToArgb()), borderWidth);
            XRect rect = new XRect(area.X, area.Y, area.Width, area.Height);
            XGraphicsState state = gfx.Save();
            gfx.IntersectClip(rect);
            for (double x = rect.Left - rect.Height; x < rect.Right; x += linePatternStepWidth)
                gfx.DrawLine(pen, x, rect.Bottom, x + rect.Height, rect.Top);
            gfx.Restore(state);
            gfx.DrawRectangle(pen, rect);
        }
    }
}
