using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TubeBase
{
    /// <summary>
    /// Signals (defect, slow down, final stop) waiting for their web position (absolute lines of the master camera). Process, called by the
    /// camera thread for each stripe, switches the output on when the camera position plus the stop distance reaches a signal and keeps it
    /// on for the signal duration (stripes, and at least SignalDurationTime_ms); the caller refreshes the IO when Process returns true.
    /// </summary>
    public class nqSignalQueue
    {
        private class Signal
        {
            public long Position;
            public Func<long, bool> Functor;
        }

        private readonly List<Signal> signals = new List<Signal>();
        private readonly Action<bool> setOutput;
        private readonly Stopwatch onTime = new Stopwatch();
        private int remainingStripes;
        private bool outputOn;

        /// <summary> raised by NotifySubscribers (the defect queue window lists the defects) </summary>
        public event SignalDelegate EvtInsertSignal;

        public int SignalDurationTime_ms { get; set; }

        /// <summary> aSetOutput(on) sets the output without refreshing the IO </summary>
        public nqSignalQueue(Action<bool> aSetOutput)
        {
            setOutput = aSetOutput;
        }

        /// <summary> a signal at aPosition; aFunctor (optional) decides at that position whether the output is switched </summary>
        public void InsertSignal(long aCurrentCameraPosition, long aPosition, long aDataLine, int aRegX, int aRegY, double aRegQuality, Func<long, bool> aFunctor = null)
        {
            lock (signals)
            {
                int index = signals.FindLastIndex(s => s.Position <= aPosition) + 1;
                signals.Insert(index, new Signal { Position = aPosition, Functor = aFunctor });
            }
        }

        public void NotifySubscribers(long aCurrentCameraPosition, long aPosition, long aDataLine, int aRegX, int aRegY, double aRegQuality)
        {
            EvtInsertSignal?.Invoke(aCurrentCameraPosition, aPosition, aDataLine, aRegX, aRegY, aRegQuality);
        }

        /// <summary> aStopDistance: lines the machine runs on after the signal (negative: none); true when the output changed </summary>
        public bool Process(long aCameraPosition, int aDurationStripes, long aStopDistance)
        {
            return Process(aCameraPosition, aDurationStripes, aStopDistance, true);
        }

        /// <summary> as Process, the output held for the stripes only </summary>
        public bool Process_OLD(long aCameraPosition, int aDurationStripes, int aStopDistance)
        {
            return Process(aCameraPosition, aDurationStripes, aStopDistance, false);
        }

        private bool Process(long aCameraPosition, int aDurationStripes, long aStopDistance, bool aHoldTime)
        {
            lock (signals)
            {
                while (signals.Count > 0 && signals[0].Position - Math.Max(0, aStopDistance) <= aCameraPosition)
                {
                    Signal signal = signals[0];
                    signals.RemoveAt(0);
                    if (signal.Functor == null || signal.Functor(aCameraPosition))
                    {
                        remainingStripes = aDurationStripes;
                        onTime.Restart();
                    }
                }
                bool on = remainingStripes > 0 || (aHoldTime && onTime.IsRunning && onTime.ElapsedMilliseconds < SignalDurationTime_ms);
                if (remainingStripes > 0) remainingStripes--;
                if (on == outputOn) return false;
                outputOn = on;
                setOutput(on);
                return true;
            }
        }

        /// <summary> drops the signals before aPosition (the web stood still: they would fire at once on the restart) </summary>
        public void ClearOldEntries(long aPosition)
        {
            lock (signals) signals.RemoveAll(s => s.Position < aPosition);
        }

        public int Count()
        {
            lock (signals) return signals.Count;
        }

        public void Clear()
        {
            lock (signals) signals.Clear();
        }
    }
}
