using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Native;
using TubeBase;

namespace TubeTraverse
{
    /// <summary>
    /// The traversing camera's code: the sync LEDs in the master stripe tell where in a stripe the traversing camera was triggered
    /// (LED code = bits of LEDs LedDistance pixels apart, 0 = no trigger); the traversing camera images are stabilised by registering
    /// the averages of a band of columns per line (partial line averages) against those of a reference image.
    /// </summary>
    public class nqTraversingCameraCode
    {
        public const int LedDistance = 15;
        public static readonly nqTraversingCameraCode Instance = new nqTraversingCameraCode();
        private int margin;

        private nqTraversingCameraCode()
        {
        }

        #region Sync LEDs
        /// <summary>
        /// LED code of a stripe: LED i lies on row aLedY, column aLedX + i * LedDistance towards the nearer image border (positions of the
        /// unmirrored image); it is on when brighter than aBrightnessThreshold. -1 when an LED lies outside the stripe.
        /// </summary>
        public unsafe int ReadTraversingCameraSyncLedsState(int aWidth, bool aLeftRightMirror, bool aUpDownMirror, IntPtr aStripe, int aLedX, int aLedY, int aBrightnessThreshold, int aStripeHeight)
        {
            int step = aLedX < aWidth / 2 ? -LedDistance : LedDistance, y = aUpDownMirror ? aStripeHeight - 1 - aLedY : aLedY, code = 0;
            for (int i = 0; i < TubeTraverse.nqFastMemoryDraw.NumberOfLeds; i++)
            {
                int x = aLedX + i * step;
                if (aLeftRightMirror) x = aWidth - 1 - x;
                if (x < 0 || x >= aWidth || y < 0 || y >= aStripeHeight) return -1;
                if (nqCalc.Gray(((uint*)aStripe)[(long)y * aWidth + x]) > aBrightnessThreshold) code |= 1 << i;
            }
            return code;
        }

        /// <summary> copies a stripe of the master camera (LEDs off or on) for the LED calibration </summary>
        public void TakeTraversingCameraSyncLedsImage(ExclusiveNativeBuffer aDestination, IntPtr aStripe, int aStripeHeight, int aStripeWidth)
        {
            int rows = Math.Min(aStripeHeight, aDestination.Height), columns = Math.Min(aStripeWidth, aDestination.Width);
            aDestination.Lock();
            try
            {
                for (int y = 0; y < rows; y++)
                {
                    TubeInterop.MSVCRT.MemCpy(aDestination.MemoryPtr + y * aDestination.Stride, aStripe + y * aStripeWidth * 4, (ulong)columns * 4);
                }
                aDestination.ColumnsInUse = columns;
                aDestination.RowsInUse = rows;
            }
            finally { aDestination.Unlock(); }
        }

        /// <summary> a trigger found within the repeat that ends on aAbsoluteLineEnd; aLedCode = ring buffer top line of the trigger </summary>
        public bool IsLedCodeWithinLines(Queue<AbsLine_TopLine> aTriggers, long aAbsoluteLineEnd, int aRepeatHeight, int aStripeHeight, out int aLedCode)
        {
            aLedCode = -1;
            lock (aTriggers)
            {
                while (aTriggers.Count > 0 && aTriggers.Peek().AbsLine < aAbsoluteLineEnd - aRepeatHeight - aStripeHeight) aTriggers.Dequeue();
                foreach (AbsLine_TopLine trigger in aTriggers)
                {
                    if (trigger.AbsLine >= aAbsoluteLineEnd - aRepeatHeight && trigger.AbsLine < aAbsoluteLineEnd)
                    {
                        aLedCode = trigger.TopLine;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary> takes the first trigger within the repeat starting on aProcessedLines + aRegY: its line in the repeat, int.MaxValue if none </summary>
        public int LocateTraversingCameraSequence_lines(int aRepeatHeight, Queue<AbsLine_TopLine> aTriggers, long aProcessedLines, int aRegY, out long aAbsolutePosition_lines)
        {
            long start = aProcessedLines + aRegY;
            aAbsolutePosition_lines = -1;
            lock (aTriggers)
            {
                while (aTriggers.Count > 0 && aTriggers.Peek().AbsLine < start) aTriggers.Dequeue();
                if (aTriggers.Count == 0 || aTriggers.Peek().AbsLine >= start + aRepeatHeight) return int.MaxValue;
                aAbsolutePosition_lines = aTriggers.Dequeue().AbsLine;
            }
            return (int)(aAbsolutePosition_lines - start);
        }
        #endregion

        #region Image stabilisation
        /// <summary>
        /// Partial line averages (int per line) of an image under its read lock: the live ones (columns aFirstColumn..+aNumberOfColumns) with
        /// aMovement lines of margin on both sides (the image edge repeated) when stabilising, the reference ones (aFirstColumn2..+aNumberOfColumns2)
        /// when a reference is taken. The arrays are (re)allocated to their lengths. False when the image is locked for writing.
        /// </summary>
        public unsafe bool ComputeTraversingCameraImages(ReaderWriterLockSlim aLock, ExclusiveNativeBuffer aImage, int aXSize, int aYSize, ref int aReferenceLength,
            int aFirstColumn, int aNumberOfColumns, ref IntPtr aLiveAverage, bool aStabilize, bool aTakeReference, ref IntPtr aReferenceAverage,
            int aFirstColumn2, int aNumberOfColumns2, ref int aLiveLength, out int aMovement, out int aLiveLines)
        {
            aMovement = margin = aYSize / 4;
            aLiveLines = aYSize;
            if (!aLock.TryEnterReadLock(0)) return false;
            try
            {
                if (aStabilize)
                {
                    Allocate(ref aLiveAverage, ref aLiveLength, aYSize + 2 * margin);
                    int* live = (int*)aLiveAverage;
                    LineAverages(aImage, aXSize, aYSize, aFirstColumn, aNumberOfColumns, live + margin);
                    for (int i = 0; i < margin; i++)
                    {
                        live[i] = live[margin];
                        live[margin + aYSize + i] = live[margin + aYSize - 1];
                    }
                }
                if (aTakeReference)
                {
                    Allocate(ref aReferenceAverage, ref aReferenceLength, aYSize);
                    LineAverages(aImage, aXSize, aYSize, aFirstColumn2, aNumberOfColumns2, (int*)aReferenceAverage);
                }
            }
            finally { aLock.ExitReadLock(); }
            return true;
        }

        private static void Allocate(ref IntPtr aArray, ref int aLength, int aNewLength)
        {
            if (aArray != IntPtr.Zero && aLength == aNewLength) return;
            if (aArray != IntPtr.Zero) Marshal.FreeHGlobal(aArray);
            aArray = Marshal.AllocHGlobal(aNewLength * 4);
            aLength = aNewLength;
        }

        private static unsafe void LineAverages(ExclusiveNativeBuffer aImage, int aXSize, int aYSize, int aFirstColumn, int aNumberOfColumns, int* aAverages)
        {
            int from = Math.Max(0, aFirstColumn), to = Math.Min(Math.Min(aXSize, aImage.Width), aFirstColumn + aNumberOfColumns);
            aImage.Lock();
            try
            {
                for (int y = 0; y < aYSize; y++)
                {
                    uint* line = nqCalc.LinePtr(aImage, y);
                    int sum = 0;
                    for (int x = from; x < to; x++) sum += nqCalc.Gray(line[x]);
                    aAverages[y] = to > from ? sum / (to - from) : 0;
                }
            }
            finally { aImage.Unlock(); }
        }

        /// <summary> shift of the live averages against the reference averages within the margin; returns the correlation (-1..1) </summary>
        public unsafe double ComputeTraversingCameraRegistration(IntPtr aReferenceAverage, IntPtr aLiveAverage, int aYSize, out int aRegistrationY)
        {
            int* reference = (int*)aReferenceAverage, live = (int*)aLiveAverage;
            double best = double.MinValue;
            aRegistrationY = 0;
            for (int s = -margin; s <= margin; s++)
            {
                double sr = 0, sl = 0, srr = 0, sll = 0, srl = 0;
                for (int i = 0; i < aYSize; i++)
                {
                    double r = reference[i], l = live[margin + s + i];
                    sr += r; sl += l; srr += r * r; sll += l * l; srl += r * l;
                }
                double varR = srr - sr * sr / aYSize, varL = sll - sl * sl / aYSize;
                double ncc = varR <= 0 || varL <= 0 ? 0 : (srl - sr * sl / aYSize) / Math.Sqrt(varR * varL);
                if (ncc > best || (ncc == best && Math.Abs(s) < Math.Abs(aRegistrationY)))
                {
                    best = ncc;
                    aRegistrationY = s;
                }
            }
            return best;
        }
        #endregion
    }
}
