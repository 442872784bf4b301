/*
 * Shows debug figures of the data-processing loop in value labels and offers a multiline text box,
 * tbxBestMatch, for other code to write to. Each Debug method formats its value and passes it to
 * SetText, which sets the label directly on the UI thread or queues the update otherwise.
 */
using System;
using System.Windows.Forms;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// Debug page of the settings window: figures of the data-processing loop (set from any thread) and a log text box.
    /// </summary>
    public class nqUCDebug : UserControl
    {
        public TextBox tbxBestMatch;
        private Label lblEventTimeSpan;
        private Label lblInspPerEvent;
        private Label lblLineDiff;
        private Label lblAPDiff;
        private Label lblShadowEvent;
        /// <summary>
        /// A value of -1 marks that no top line has been seen yet.
        /// </summary>
        private int lastTopLine = -1;

        public nqUCDebug()
        {
            InitializeComponent();
        }

        #region debug figures

        public void DebugEventTimeSpan(int aMilliseconds)
        {
            SetText(lblEventTimeSpan, aMilliseconds + " ms");
        }

        public void DebugInspPerEvent(int aCount)
        {
            SetText(lblInspPerEvent, aCount.ToString());
        }

        /// <summary>
        /// Lines the ring buffer advanced since the last call.
        /// </summary>
        public void DebugLineDiff(int aTopLine, int aHeight)
        {
            if (lastTopLine >= 0 && aHeight > 0)
            {
                // The modulo handles wrap-around: with height 1000, last 990 and top 10,
                // (10-990)%1000 is -980, adding 1000 gives 20, and the result is 20.
                SetText(lblLineDiff, (((aTopLine - lastTopLine) % aHeight + aHeight) % aHeight).ToString());
            }
            lastTopLine = aTopLine;
        }

        public void DebugAPDiff(long aLines)
        {
            SetText(lblAPDiff, aLines.ToString());
        }

        public void DebugShadowEvent(bool aShadow)
        {
            SetText(lblShadowEvent, aShadow ? "Shadow" : "Normal");
        }

        /// <summary>
        /// When called from another thread, the update is queued without waiting; if the handle
        /// does not exist yet, the value is dropped.
        /// </summary>
        private void SetText(Label aLabel, string aText)
        {
            if (!InvokeRequired)
            {
                aLabel.Text = aText;
            }
            else if (IsHandleCreated)
            {
                BeginInvoke(new Action(() => aLabel.Text = aText));
            }
        }

        #endregion

        /// <summary>
        /// Each caption gets a value label beside it, in rows 24 px apart, and the fields are bound
        /// by index in caption order.
        /// </summary>
        private void InitializeComponent()
        {
            string[] captions = { "Event time span", "Repeats per event", "Line difference", "Line lag", "Buffer" };
            var values = new Label[captions.Length];
            for (int i = 0; i < captions.Length; i++)
            {
                nqControlFactory.Label(this, captions[i], 10, 10 + i * 24, 130);
                values[i] = nqControlFactory.Label(this, "-", 140, 10 + i * 24, 120);
            }
            lblEventTimeSpan = values[0];
            lblInspPerEvent = values[1];
            lblLineDiff = values[2];
            lblAPDiff = values[3];
            lblShadowEvent = values[4];
            tbxBestMatch = nqControlFactory.Place(this, new TextBox() { Multiline = true, ScrollBars = ScrollBars.Vertical, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right }, 270, 10, 400, 300);
            Size = new System.Drawing.Size(680, 320);
        }
    }
}
