/*
 * Builds the program's images on demand as solid-colour bitmaps with a one-pixel dim gray outline,
 * at the sizes the forms lay out. It also builds the one sound as an in-memory WAV stream of
 * silence. Every property calls Blank or writes the stream anew on each access, so nothing is
 * cached and two reads of the same property return two distinct objects. State pairs such as
 * butSyncOn and butSyncOff differ only in their fill colour.
 */
using System.Drawing;
using System.IO;
using System.Text;

namespace TubeScan.Properties
{
    /// <summary>
    /// The images and the sound of the program. The original art is not in the repository: each image is a blank
    /// placeholder of the size the forms lay out (coloured where the colour carries the state), the sound a short silence.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Neutral fill for the images whose colour carries no state.
        /// </summary>
        private static readonly Color blank = Color.Gainsboro;

        /// <summary>
        /// Returns a new bitmap that the caller owns and should dispose. The outline is drawn to
        /// width - 1 and height - 1 because a GDI+ pen rectangle covers one pixel more than its
        /// size, which would put the right and bottom edges outside the bitmap.
        /// </summary>
        private static Bitmap Blank(int width, int height, Color color)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
                graphics.DrawRectangle(Pens.DimGray, 0, 0, width - 1, height - 1);
            }
            return bitmap;
        }

        /// <summary>
        /// Every getter builds a fresh bitmap, so a form that reads a property twice holds two
        /// separate bitmaps. Here only the fill colour tells gray, green and red apart.
        /// </summary>
        internal static Bitmap LED_gray { get { return Blank(30, 30, Color.Gray); } }
        internal static Bitmap LED_green { get { return Blank(30, 30, Color.LimeGreen); } }
        internal static Bitmap LED_red { get { return Blank(30, 30, Color.Red); } }
        internal static Bitmap TubeScanBackGround { get { return Blank(1024, 768, Color.FromArgb(60, 64, 72)); } }
        internal static Bitmap pnlControlsWithBar { get { return Blank(1024, 110, Color.FromArgb(90, 94, 102)); } }
        internal static Bitmap panelMonitor { get { return Blank(220, 150, Color.Black); } }

        internal static Bitmap butEagleView { get { return Blank(71, 71, blank); } }
        internal static Bitmap butHideRollMap { get { return Blank(71, 71, blank); } }
        internal static Bitmap butShowRollMap { get { return Blank(71, 71, blank); } }
        internal static Bitmap butLaneBoundary { get { return Blank(20, 60, blank); } }
        internal static Bitmap butRecipes { get { return Blank(71, 71, blank); } }
        internal static Bitmap butReference { get { return Blank(71, 71, blank); } }
        internal static Bitmap butReportManager { get { return Blank(71, 71, blank); } }
        internal static Bitmap butSyncOff { get { return Blank(71, 71, Color.Gray); } }
        internal static Bitmap butSyncOn { get { return Blank(71, 71, Color.LimeGreen); } }
        internal static Bitmap butZoom { get { return Blank(71, 71, blank); } }
        internal static Bitmap but_turnoff { get { return Blank(71, 71, Color.Firebrick); } }
        internal static Bitmap butCancel { get { return Blank(71, 71, blank); } }
        internal static Bitmap butTeamViewer { get { return Blank(71, 71, blank); } }
        internal static Bitmap butChecked { get { return Blank(40, 40, Color.LimeGreen); } }
        internal static Bitmap butUnchecked { get { return Blank(40, 40, Color.White); } }
        internal static Bitmap butShowVideo { get { return Blank(71, 71, blank); } }
        internal static Bitmap butHideVideo { get { return Blank(71, 71, Color.Gray); } }
        internal static Bitmap butDownSlow { get { return Blank(71, 71, blank); } }
        internal static Bitmap butUpSlow { get { return Blank(71, 71, blank); } }
        internal static Bitmap butTrackingOn { get { return Blank(71, 71, Color.LimeGreen); } }
        internal static Bitmap butTrackingOff { get { return Blank(71, 71, Color.Gray); } }
        internal static Bitmap butEVCalibOn { get { return Blank(71, 71, Color.LimeGreen); } }
        internal static Bitmap butEVCalibOff { get { return Blank(71, 71, Color.Gray); } }
        internal static Bitmap butZoomInSmall { get { return Blank(40, 40, blank); } }
        internal static Bitmap butZoomOutSmall { get { return Blank(40, 40, blank); } }
        internal static Bitmap ZoomFull_40x40 { get { return Blank(40, 40, blank); } }
        internal static Bitmap butEmpty40x40 { get { return Blank(40, 40, blank); } }
        internal static Bitmap button_ok { get { return Blank(71, 71, blank); } }
        internal static Bitmap button_170x60 { get { return Blank(170, 60, blank); } }
        internal static Bitmap button_50x30 { get { return Blank(50, 30, blank); } }
        internal static Bitmap button_50x30red { get { return Blank(50, 30, Color.Red); } }
        internal static Bitmap button_90x30 { get { return Blank(90, 30, blank); } }
        internal static Bitmap button_Jobs { get { return Blank(71, 71, blank); } }
        internal static Bitmap button_Start { get { return Blank(71, 71, Color.LimeGreen); } }
        internal static Bitmap button_Stop { get { return Blank(71, 71, Color.Red); } }
        internal static Bitmap button_setup { get { return Blank(71, 71, blank); } }
        internal static Bitmap button_label_off { get { return Blank(71, 71, Color.Gray); } }
        internal static Bitmap button_label_on { get { return Blank(71, 71, Color.LimeGreen); } }

        /// <summary>
        /// A WAV stream (0.1 s of silence, 8 kHz, 8 bit, mono).
        /// </summary>
        internal static Stream snd7525241
        {
            get
            {
                // At 8000 samples per second, 800 samples last 0.1 s. Each sample is one byte, so
                // this is also the data size in bytes.
                const int samples = 800;
                var stream = new MemoryStream();
                var writer = new BinaryWriter(stream);
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // RIFF chunk size: the 36 bytes after this field (the WAVE id, the 24-byte fmt
                // chunk and the 8-byte data chunk header) plus the sample data.
                writer.Write(36 + samples);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // The fmt chunk is 16 bytes long, followed by format 1 (PCM) and one channel.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                // Sample rate 8000 Hz, then byte rate 8000, which is 8000 samples x 1 channel x 1
                // byte.
                writer.Write(8000);
                writer.Write(8000);
                // Block align is one byte per sample frame, followed by 8 bits per sample.
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples);
                for (int i = 0; i < samples; i++)
                {
                    // 8-bit WAV samples are unsigned with 128 as the zero level, so every sample
                    // is silent; 0 would be the most negative value.
                    writer.Write((byte)128);
                }
                // Rewinds so the reader starts at the RIFF header. Each access returns a new
                // stream that the caller owns.
                stream.Position = 0;
                return stream;
            }
        }
    }
}
