/*
 * Draws the label column for a roll map: a background fill, then one label per active lane and one
 * per extra track, stacked vertically. OnInitialized finds the configuration provider by walking
 * up the parent chain and subscribes to its change events. Those events trigger a repaint, and a
 * font change also rebuilds the shared typeface first. All positions, sizes, counts and the
 * up/down order come from the provider on each render.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

using TubeSystem;

namespace TubeWpfControls.RollMap
{
    public class nqWPFLaneNumbers : FrameworkElement
    {
        /// <summary>
        /// Static, so every instance shares it, and each call to _setupFont replaces it for all of
        /// them.
        /// </summary>
        private static Typeface tickFace;
        private IWpfRollMapControlConfiguraion ConfigurationProvider;
        /// <summary>
        /// Frozen so the shared brush is read-only and can be used by every instance.
        /// </summary>
        private static Brush tickBrush = new Func<Brush>(() =>
            {
                SolidColorBrush tickBrush = Brushes.Black.CloneCurrentValue();
                tickBrush.Freeze();
                return tickBrush;
            })();
        /// <summary>
        /// At most 32 lane labels exist, so ActiveLanes must not exceed 32 or the lookup in
        /// OnRender throws.
        /// </summary>
        private static string[] laneNames = new string[] { "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20", "21", "22", "23", "24", "25", "26", "27", "28", "29", "30", "31", "32" };
        /// <summary>
        /// Read once, when the type is initialized, from the thread that first uses the class.
        /// </summary>
        private static CultureInfo CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            FrameworkElement parent = this;
            // Stops at the first element that implements the interface, starting with this element
            // itself.
            while (parent != null && !(parent is IWpfRollMapControlConfiguraion))
            {
                parent = parent.Parent as FrameworkElement;
            }
            ConfigurationProvider = parent as IWpfRollMapControlConfiguraion;
            if (ConfigurationProvider == null)
            {
                throw new InvalidOperationException("One of parents must implement IWPFRollMapControlConfiguraion interface!");
            }
            ConfigurationProvider.PropertyChanged += new Action(ConfigurationProvider_PropertyChanged);
            ConfigurationProvider.FontChanged += new Action(ConfigurationProvider_FontChanged);
            _setupFont();
        }

        void ConfigurationProvider_FontChanged()
        {
            _setupFont();
            this.InvalidateVisual();
        }

        void ConfigurationProvider_PropertyChanged()
        {
            this.InvalidateVisual();
        }

        protected void _setupFont()
        {
            tickFace = new Typeface(ConfigurationProvider.ScaleTextFontFamily, ConfigurationProvider.ScaleTextFontStyle,
                ConfigurationProvider.ScaleTextFontWeight, ConfigurationProvider.ScaleTextFontStretch);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(ConfigurationProvider.Fill, null, new Rect(0, 0, ActualWidth, ActualHeight));
            double halfLaneHeight = ConfigurationProvider.LaneHeight / 2;
            // Text of a single character, measured only to get the line height used to centre
            // every label vertically.
            var ft = new FormattedText("8", CurrentCulture, FlowDirection.LeftToRight, tickFace, ConfigurationProvider.ScaleTextFontSize, tickBrush);
            // After halfLaneHeight is subtracted at draw time, each label's top is lanesStart
            // minus half the text height, plus one lane pitch per row. For example, lanesStart 10,
            // text height 16, LaneHeight 20 and LaneSpace 4 put the first label top at 2 and the
            // next at 26.
            double xlFont1 = ConfigurationProvider.lanesStart - ft.Height / 2 + ConfigurationProvider.LaneHeight / 2;

            if (ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown)
            {
                for (int i = 0; i < ConfigurationProvider.ActiveLanes; i++)
                {
                    FormattedText fText = new FormattedText(laneNames[i], CurrentCulture, FlowDirection.LeftToRight, tickFace, ConfigurationProvider.ScaleTextFontSize, tickBrush);

                    drawingContext.DrawText(fText, new Point(5, xlFont1 - halfLaneHeight));
                    xlFont1 = xlFont1 + ConfigurationProvider.LaneHeight; //move to next image
                    xlFont1 = xlFont1 + ConfigurationProvider.LaneSpace; //add space for lane
                }
            }
            else if (ConfigurationProvider.LaneArrangement == LaneArrangement.DownUp)
            {
                for (int i = 0; i < ConfigurationProvider.ActiveLanes; i++)
                {
                    // Reverses the order so the top row shows the highest lane. With ActiveLanes 4
                    // the labels read "04", "03", "02", "01".
                    FormattedText fText = new FormattedText(laneNames[ConfigurationProvider.ActiveLanes - i - 1], CurrentCulture, FlowDirection.LeftToRight, tickFace, ConfigurationProvider.ScaleTextFontSize, tickBrush);

                    drawingContext.DrawText(fText, new Point(5, xlFont1 - halfLaneHeight));
                    xlFont1 = xlFont1 + ConfigurationProvider.LaneHeight; //move to next image
                    xlFont1 = xlFont1 + ConfigurationProvider.LaneSpace; //add space for lane
                }
            }

            ///////////tracks
            double halfTrack = ConfigurationProvider.TrackHeight / 2;
            // Tracks follow the same centring rule, with tracksStart, TrackHeight and TrackSpace
            // as their pitch. TrackNames must hold at least ExtraTracks entries.
            double xlFont = ConfigurationProvider.tracksStart - ft.Height / 2 + ConfigurationProvider.TrackHeight / 2;

            if (ConfigurationProvider.LaneArrangement == LaneArrangement.UpDown)
            {
                for (int i = 0; i < ConfigurationProvider.ExtraTracks; i++)
                {
                    FormattedText fText = new FormattedText(ConfigurationProvider.TrackNames[i], CurrentCulture, FlowDirection.LeftToRight, tickFace, ConfigurationProvider.ScaleTextFontSize, tickBrush);

                    // Draw the formatted text string to the DrawingContext of the control.
                    drawingContext.DrawText(fText, new Point(5, xlFont - halfTrack));
                    xlFont = xlFont + ConfigurationProvider.TrackHeight;//move to next image
                    xlFont = xlFont + ConfigurationProvider.TrackSpace;//add space for track
                }
            }
            else if (ConfigurationProvider.LaneArrangement == LaneArrangement.DownUp)
            {
                for (int i = 0; i < ConfigurationProvider.ExtraTracks; i++)
                {
                    // Reversed as for lanes, so the last track name is drawn at the top.
                    FormattedText fText = new FormattedText(ConfigurationProvider.TrackNames[ConfigurationProvider.ExtraTracks - i - 1],
                        CurrentCulture, FlowDirection.LeftToRight, tickFace, ConfigurationProvider.ScaleTextFontSize, tickBrush);

                    // Draw the formatted text string to the DrawingContext of the control.
                    drawingContext.DrawText(fText, new Point(5, xlFont - halfTrack));
                    xlFont = xlFont + ConfigurationProvider.TrackHeight;//move to next image
                    xlFont = xlFont + ConfigurationProvider.TrackSpace;//add space for track
                }
            }
        }
    }
}
