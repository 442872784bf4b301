using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Nyquist.Pdf
{
    /// <summary>
    /// A page of a PDF document (PDFsharp): text lines at the top and lane charts below, drawn by DrawPageContent
    /// </summary>
    public class PdfPage
    {
        internal const string FontFamily = "Arial";
        const double margin = 40, lineHeight = 16;
        internal readonly List<Charts.PdfLaneChart> charts = new List<Charts.PdfLaneChart>();
        readonly List<string> textLines = new List<string>();
        readonly PdfSharp.Pdf.PdfPage page;
        internal XGraphics graphics;

        static PdfPage()
        {
            // Windows fonts under Windows, elsewhere DejaVu Sans (Debian package fonts-dejavu-core)
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            GlobalFontSettings.FallbackFontResolver = new DejaVuFontResolver();
        }

        public PdfPage(PdfDocument document)
        {
            page = document.AddPage();
        }

        public double Width { get { return page.Width.Point; } }
        public double Height { get { return page.Height.Point; } }
        /// <summary>
        /// Left margin and top of the free space below the text lines
        /// </summary>
        public double Margin { get { return margin; } }
        public double TextBottom { get { return margin + textLines.Count * lineHeight; } }

        /// <summary>
        /// Adds a text line at the top of the page; the first line is the title
        /// </summary>
        public void AddTextLine(string text)
        {
            textLines.Add(text);
        }

        /// <summary>
        /// Draws the text lines and calls the DrawPageContent of each chart placed on this page
        /// </summary>
        public void DrawPageContent()
        {
            using (graphics = XGraphics.FromPdfPage(page))
            {
                for (int i = 0; i < textLines.Count; i++)
                    graphics.DrawString(textLines[i], new XFont(FontFamily, i == 0 ? 14 : 10, i == 0 ? XFontStyleEx.Bold : XFontStyleEx.Regular), XBrushes.Black, margin, margin + (i + 1) * lineHeight - 4);
                foreach (Charts.PdfLaneChart chart in charts)
                    chart.Draw(this);
            }
        }

        class DejaVuFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                return new FontResolverInfo(bold ? "DejaVuSans-Bold" : "DejaVuSans");
            }

            public byte[] GetFont(string faceName)
            {
                return File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + faceName + ".ttf");
            }
        }
    }
}
