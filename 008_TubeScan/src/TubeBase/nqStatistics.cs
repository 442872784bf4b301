using System;
using System.Collections.Generic;
using System.Linq;

namespace TubeBase
{
    /// <summary> Minimum, average and maximum of a series of times (Stopwatch ticks) </summary>
    public class StatisticEntry
    {
        public long MinTime = long.MaxValue;
        public long MaxTime;
        public double AvgTime;
        public int Count;

        public void Add(long ticks)
        {
            MinTime = Math.Min(MinTime, ticks);
            MaxTime = Math.Max(MaxTime, ticks);
            AvgTime += (ticks - AvgTime) / ++Count;
        }
    }

    /// <summary> Times of the fine inspection steps, in the order of the statistic entries shown in the settings window </summary>
    public enum fiStatisticEntry
    {
        MinMax_Ticks,
        MinMax_Split_Ticks,
        MinMax_Normal_Ticks,
        MinMax_Erode_Ticks,
        MinMax_Dilate_Ticks,
        DD_Ticks,
        DD_Comparision_Ticks,
        DD_Morphology_Native_Ticks,
        DD_LaneMask_Native_Ticks,
        DD_BlobFilter_Native_Ticks,
        DD_RegisterErrors_Ticks,
    }

    /// <summary> Line counters, machine speed and the time statistics of the processing steps (GD.Statistic) </summary>
    public class nqStatistics
    {
        /// <summary> a statistic event is raised after this many registered times </summary>
        public const int NumberOfSamplesPerStatistic = 20;
        private const int NumberOfStripesForShortAverageSpeed = 16;
        private const double HardwareTimestampTicksPerSecond = 1e7;

        public delegate void NewMinAverageMaxStatisticDelegate(long aMin, double aAverage, long aMax);
        public delegate void NewDataOverrunDelegate(long aAcquiredLines, long aProcessedLines, long aMaxPendingLinesWarn, long aMaxPendingLinesCritical, long aMaxPendingLinesMessage);
        public delegate void ResetStatusLedDelegate();

        public event NewMinAverageMaxStatisticDelegate NewStoreStripeStatisticEvent, NewGuiFrameTimeStatisticEvent, NewRegistrationHistogramMethodStatisticEvent,
            NewRegistrationNCCMethodStatisticEvent, NewInspectionStatisticEvent, NewProcessNewStripesStatisticEvent, NewLineLagStatisticEvent;
        public event NewDataOverrunDelegate NewDataOverrunEvent;
        public event ResetStatusLedDelegate ResetStatusLedEvent;

        private readonly Dictionary<string, StatisticEntry> entries = new Dictionary<string, StatisticEntry>();
        private readonly object lockObject = new object();

        private void Register(string name, long value, NewMinAverageMaxStatisticDelegate handler)
        {
            StatisticEntry entry;
            lock (lockObject)
            {
                if (!entries.TryGetValue(name, out entry)) entries[name] = entry = new StatisticEntry();
                entry.Add(value);
                if (entry.Count < NumberOfSamplesPerStatistic) return;
                entries.Remove(name);
            }
            handler?.Invoke(entry.MinTime, entry.AvgTime, entry.MaxTime);
        }

        public void RegisterStoreStripeTime(long ticks) { Register("StoreStripe", ticks, NewStoreStripeStatisticEvent); }
        public void RegisterGuiFrameTime(long ticks) { Register("GuiFrame", ticks, NewGuiFrameTimeStatisticEvent); }
        public void RegisterRegistrationHistogramMethodTime(long ticks) { Register("Histogram", ticks, NewRegistrationHistogramMethodStatisticEvent); }
        public void RegisterRegistrationNCCMethodTime(long ticks) { Register("NCC", ticks, NewRegistrationNCCMethodStatisticEvent); }
        public void RegisterInspectionTime(long ticks) { Register("Inspection", ticks, NewInspectionStatisticEvent); }
        public void RegisterProcessNewStripesTime(long ticks) { Register("ProcessNewStripes", ticks, NewProcessNewStripesStatisticEvent); }

        #region Lines
        public long[] AccumulatedLines { get; private set; } = new long[2];
        public long AccumulatedLines0 { get { return AccumulatedLines[0]; } }
        public long ProcessedLines { get; private set; }
        public long CurrentLastProcessedLines { get; private set; }
        public long LineLag { get { return AccumulatedLines0 - ProcessedLines; } }
        private bool dataOverrun;

        /// <summary> stripes of all cameras arrived: count their lines (a missed trigger is a stripe more) into aAcquiredLines, measure the speed, check the lag of the processing </summary>
        public void NewStripeArrived(int[] aMissedTriggers, ulong aHardwareTimestamp, int[] aAcquiredLines, int aNumberOfCameras)
        {
            if (AccumulatedLines.Length < aNumberOfCameras) AccumulatedLines = AccumulatedLines.Concat(new long[aNumberOfCameras - AccumulatedLines.Length]).ToArray();
            for (int i = 0; i < aNumberOfCameras; i++)
            {
                aAcquiredLines[i] = GD.Settings.CameraStripeHeight_lines * (1 + aMissedTriggers[i]);
                AccumulatedLines[i] += aAcquiredLines[i];
            }
            RegisterSpeedSample(aHardwareTimestamp, AccumulatedLines0);
            CheckDataOverrun();
        }

        /// <summary> after the cameras were synchronised all line counters continue from the master camera's </summary>
        public void SynchroniseStatisticCounters(int aNumberOfCameras)
        {
            for (int i = 1; i < Math.Min(aNumberOfCameras, AccumulatedLines.Length); i++) AccumulatedLines[i] = AccumulatedLines0;
        }

        /// <summary> the processing consumed lines (processed and skipped ones) </summary>
        public void RepeatProcessed(int aProcessedLines, int aSkippedLines)
        {
            ProcessedLines += aProcessedLines + aSkippedLines;
            CurrentLastProcessedLines += aProcessedLines + aSkippedLines;
            Register("LineLag", LineLag, NewLineLagStatisticEvent);
            CheckDataOverrun();
        }

        public void ResetCurrentLastProcessedLinesCounters() { CurrentLastProcessedLines = 0; }

        /// <summary> the lag is measured against the ring buffer: a quarter warns, half is critical, three quarters give a message </summary>
        private void CheckDataOverrun()
        {
            long ring = GD.Memory == null ? 0 : GD.Memory.StripedBitmapRingBuffer.Height;
            if (ring == 0) return;
            long lag = LineLag;
            if (lag < 0 || lag >= ring / 4)
            {
                dataOverrun = true;
                NewDataOverrunEvent?.Invoke(AccumulatedLines0, ProcessedLines, ring / 4, ring / 2, ring * 3 / 4);
            }
            else if (dataOverrun)
            {
                dataOverrun = false;
                ResetStatusLedEvent?.Invoke();
            }
        }
        #endregion

        #region Machine speed
        private readonly Queue<KeyValuePair<ulong, long>> speedSamples = new Queue<KeyValuePair<ulong, long>>();
        private KeyValuePair<ulong, long>? averageSpeedStart;
        public double HardwareBasedShortAverageMachineSpeed_m_per_sec { get; private set; }
        public double AverageMachineSpeed_m_per_sec { get; private set; }

        private static double Speed(KeyValuePair<ulong, long> from, ulong timestamp, long lines)
        {
            double seconds = (timestamp - from.Key) / HardwareTimestampTicksPerSecond;
            return seconds <= 0 ? 0 : (lines - from.Value) * GD.Settings.CameraResolution_mm / GD.Settings.StaticStripeCorrectionFactor / 1000.0 / seconds;
        }

        private void RegisterSpeedSample(ulong timestamp, long lines)
        {
            if (averageSpeedStart == null) averageSpeedStart = new KeyValuePair<ulong, long>(timestamp, lines);
            speedSamples.Enqueue(new KeyValuePair<ulong, long>(timestamp, lines));
            if (speedSamples.Count > NumberOfStripesForShortAverageSpeed) speedSamples.Dequeue();
            HardwareBasedShortAverageMachineSpeed_m_per_sec = Speed(speedSamples.Peek(), timestamp, lines);
            AverageMachineSpeed_m_per_sec = Speed(averageSpeedStart.Value, timestamp, lines);
        }

        public void ResetAverageMachineSpeedStatistic()
        {
            averageSpeedStart = null;
            speedSamples.Clear();
            AverageMachineSpeed_m_per_sec = HardwareBasedShortAverageMachineSpeed_m_per_sec = 0;
        }
        #endregion
    }

    /// <summary> Times of the fine inspection steps (GD.StatisticFI), collected over a number of inspections </summary>
    public class nqStatisticsFI
    {
        public delegate void fiCollectedStatisticDelegate(StatisticEntry[] aEntries);
        public event fiCollectedStatisticDelegate fiCollectedStatisticEvent;

        private StatisticEntry[] entries = NewEntries();
        private int syncCount;

        private static StatisticEntry[] NewEntries() { return Enum.GetValues(typeof(fiStatisticEntry)).Cast<fiStatisticEntry>().Select(e => new StatisticEntry()).ToArray(); }

        public void RegisterTimeTicks(fiStatisticEntry aEntry, long aTicks) { entries[(int)aEntry].Add(aTicks); }

        /// <summary> one inspection is complete; after a number of them the collected statistic is raised and a new one starts </summary>
        public void SyncCount()
        {
            if (++syncCount < nqStatistics.NumberOfSamplesPerStatistic) return;
            var collected = entries;
            entries = NewEntries();
            syncCount = 0;
            fiCollectedStatisticEvent?.Invoke(collected);
        }
    }
}
