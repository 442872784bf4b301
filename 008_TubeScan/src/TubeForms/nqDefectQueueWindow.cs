/*
 * Stores defect signals reported from the camera thread in a locked list and shows them in a list
 * box, where each entry is printed as its distance in lines from the last known camera position.
 * ReachedSignal only stores an entry unless the window is visible with a handle; in that case it
 * moves the position update and the refresh onto the UI thread. Show (or a double-click) raises
 * EvtPositionSelected with the selected entry's stored position, data line and registration. Clear
 * empties the list and raises ClearDefectAndRewinderControlQueuesEvent. A user close only hides
 * the form, so the list and its subscribers are kept.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TubeControls;

namespace TubeForms
{
    /// <summary>
    /// The queue of defect signals: each entry can be selected to show its image again; Clear empties the queues.
    /// </summary>
    public class nqDefectQueueWindow : Form
    {
        public delegate void PositionSelectedHandler(long aPosition, long aDataLine, int aRegX, int aRegY, double aRegQuality);

        public event PositionSelectedHandler EvtPositionSelected;
        public event EventHandler ClearDefectAndRewinderControlQueuesEvent;

        private readonly List<DefectSignal> signals = new List<DefectSignal>();
        private long accumulatedLines;
        internal ListBox lbxQueue;

        public nqDefectQueueWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adds a reached defect signal (called from the camera thread).
        /// </summary>
        public void ReachedSignal(long aCurrentCameraPosition, long aPosition, long aDataLine, int aRegX, int aRegY, double aRegQuality)
        {
            // The list is shared by the camera thread (ReachedSignal) and the UI thread
            // (RefreshQueue, ClearErrorQueue), so every access to it takes this lock.
            lock (signals)
            {
                signals.Add(new DefectSignal() { Position = aPosition, DataLine = aDataLine, RegX = aRegX, RegY = aRegY, RegQuality = aRegQuality });
            }
            // BeginInvoke needs a created handle. While the window is hidden, the entry is only
            // stored, and ShowQueue later sets the position and refreshes.
            if (IsHandleCreated && Visible)
            {
                BeginInvoke(new Action(() => { accumulatedLines = aCurrentCameraPosition; RefreshQueue(); }));
            }
        }

        /// <summary>
        /// Shows the queue with the distances of the defects from the given camera position (in lines).
        /// </summary>
        public void ShowQueue(long aAccumulatedLines)
        {
            accumulatedLines = aAccumulatedLines;
            RefreshQueue();
            Show();
            BringToFront();
        }

        public void ClearErrorQueue()
        {
            lock (signals)
            {
                signals.Clear();
            }
            RefreshQueue();
        }

        private void RefreshQueue()
        {
            lbxQueue.BeginUpdate();
            // The list box is rebuilt from the whole list each time, and BeginUpdate/EndUpdate
            // keep it from redrawing once per item.
            lbxQueue.Items.Clear();
            lock (signals)
            {
                foreach (DefectSignal signal in signals)
                {
                    lbxQueue.Items.Add(signal);
                }
            }
            lbxQueue.EndUpdate();
        }

        private void lbxQueue_Format(object sender, ListControlConvertEventArgs e)
        {
            var signal = (DefectSignal)e.ListItem;
            // Example: with accumulatedLines 10500 and Position 10000, the entry reads "Defect 500
            // lines ago". The distance uses the position set at the last refresh.
            e.Value = string.Format("Defect {0} lines ago (registration {1}/{2}, quality {3:0.00})", accumulatedLines - signal.Position, signal.RegX, signal.RegY, signal.RegQuality);
        }

        private void butShow_Click(object sender, EventArgs e)
        {
            // The as-cast yields null when nothing is selected, so Show without a selection does
            // nothing.
            var signal = lbxQueue.SelectedItem as DefectSignal;
            if (signal != null)
            {
                EvtPositionSelected?.Invoke(signal.Position, signal.DataLine, signal.RegX, signal.RegY, signal.RegQuality);
            }
        }

        private void butClear_Click(object sender, EventArgs e)
        {
            ClearErrorQueue();
            ClearDefectAndRewinderControlQueuesEvent?.Invoke(this, EventArgs.Empty);
        }

        private void nqDefectQueueWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user is turned into a hide; other close reasons, such as
            // application exit, close the form normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private class DefectSignal
        {
            public long Position, DataLine;
            public int RegX, RegY;
            public double RegQuality;
        }

        private void InitializeComponent()
        {
            nqControlFactory.Dialog(this, "Defect Queue", 500, 420);
            lbxQueue = nqControlFactory.Place(this, new ListBox() { FormattingEnabled = true, Font = nqControlFactory.ButtonFont }, 10, 10, 480, 340);
            lbxQueue.Format += lbxQueue_Format;
            lbxQueue.DoubleClick += butShow_Click;
            nqControlFactory.Button(this, "Show", 10, 360, 150, 50, butShow_Click);
            nqControlFactory.Button(this, "Clear", 175, 360, 150, 50, butClear_Click);
            nqControlFactory.Button(this, "Close", 340, 360, 150, 50, (sender, e) => Hide());
            FormClosing += nqDefectQueueWindow_FormClosing;
            TopMost = true;
        }
    }
}
