using System;
using System.IO;
using System.Runtime.InteropServices;
using TubeSystem;

namespace TubeBase
{
    /// <summary>
    /// Records the stripes of the stripe cameras in the stream format the camera simulation replays: one file per camera (aFileNamePattern
    /// with {0} = camera index), the 32 bit pixels of the stripe lines below the skipped top lines one after the other (replay with the
    /// skipped lines as encoder offset). The index file (pattern {0} = "index", .txt) lists per recorded stripe the line count and the LED code.
    /// </summary>
    public class nqCameraStreamWriter : IDisposable
    {
        private readonly string fileNamePattern;
        private readonly int stripeWidthPerCamera;
        private readonly nqCameraWriterOptions options;
        private FileStream[] streams;
        private StreamWriter index;
        private byte[] buffer = new byte[0];

        public nqCameraStreamWriter(string aFileNamePattern, int aStripeWidthPerCamera, nqCameraWriterOptions aOptions)
        {
            fileNamePattern = aFileNamePattern;
            stripeWidthPerCamera = aStripeWidthPerCamera;
            options = aOptions;
        }

        public bool IsRecordingOn { get { return !string.IsNullOrWhiteSpace(fileNamePattern); } }

        /// <summary> records the stripes when the options ask for it: all, with any LED code or with a wrong LED code </summary>
        public void Record(IntPtr[] aStripes, int aStripeHeight, int[] aLinesToSkip, long aAccumulatedLines0, int aSyncLedsState, bool aSyncLedsStateError)
        {
            if ((options & nqCameraWriterOptions.cwoRecordAll) == 0
                && !((options & nqCameraWriterOptions.cwoRecordWithAnyLedCode) != 0 && aSyncLedsState != 0)
                && !((options & nqCameraWriterOptions.cwoRecordWithBadLedCode) != 0 && aSyncLedsStateError))
                return;
            if (streams == null)
            {
                streams = new FileStream[aStripes.Length];
                for (int i = 0; i < aStripes.Length; i++) streams[i] = new FileStream(string.Format(fileNamePattern, i), FileMode.Create, FileAccess.Write);
                index = new StreamWriter(Path.ChangeExtension(string.Format(fileNamePattern, "index"), ".txt"));
            }
            for (int i = 0; i < aStripes.Length; i++)
            {
                int skip = i < aLinesToSkip.Length ? aLinesToSkip[i] : 0, bytes = (aStripeHeight - skip) * stripeWidthPerCamera * 4;
                if (buffer.Length < bytes) buffer = new byte[bytes];
                Marshal.Copy(aStripes[i] + skip * stripeWidthPerCamera * 4, buffer, 0, bytes);
                streams[i].Write(buffer, 0, bytes);
            }
            index.WriteLine("{0};{1};{2}", aAccumulatedLines0, aSyncLedsState, aSyncLedsStateError);
        }

        public void Dispose()
        {
            if (streams != null) foreach (FileStream stream in streams) stream.Dispose();
            index?.Dispose();
            streams = null;
            index = null;
        }
    }
}
