/*
 * Runs the camera layer in simulation, using raw BGRA files written to a temporary folder and
 * config files placed in the program's config folder. The tests cover single simulated stripe
 * cameras, camera counting, stripe geometry, full initialization and threading through a minimal
 * camera-thread subclass, the stepper-motor simulator, I2C output rules and error bookkeeping.
 * Each test builds its own state. Dispose removes the config files it created, and the config
 * folder too if it made that folder and the folder is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Native;
using TubeHardware;
using TubeSystem;
using Xunit;

namespace Tests
{
    public class TubeHardwareTests : IDisposable
    {
        /// <summary>
        /// Each stream line is 8 pixels wide, and each simulated frame holds 4 lines.
        /// </summary>
        const int Width = 8, StripeLines = 4;
        readonly string dir = Path.Combine(Path.GetTempPath(), "tube005_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Tracks the config files this instance created, so Dispose deletes only those.
        /// </summary>
        readonly List<string> configFiles = new List<string>();
        bool configDirCreated;

        public TubeHardwareTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            configFiles.ForEach(File.Delete);
            // The config folder is removed only if this instance created it and nothing else is in
            // it. A failure to delete the temporary folder is ignored.
            if (configDirCreated && !Directory.EnumerateFileSystemEntries(nqDirectory.pathRenlatixConfig).Any()) Directory.Delete(nqDirectory.pathRenlatixConfig);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // Config files of the cameras go to the program's config folder (present when the program runs; removed again here).
        string ConfigFile(string name)
        {
            // The flag is set before the folder is created, so it records whether the folder
            // existed beforehand.
            configDirCreated |= !Directory.Exists(nqDirectory.pathRenlatixConfig);
            Directory.CreateDirectory(nqDirectory.pathRenlatixConfig);
            configFiles.Add(Path.Combine(nqDirectory.pathRenlatixConfig, name));
            return configFiles.Last();
        }

        // Raw BGRA32 stream: every line is filled with its line number + 1.
        void WriteStream(int fileIndex, int lines)
        {
            // Line l is filled with the byte l + 1 across its 8 pixels × 4 bytes. The first byte
            // of a line therefore names it: 1 for the first line, 6 for the sixth.
            File.WriteAllBytes(Path.Combine(dir, "stream" + fileIndex + ".raw"), Enumerable.Range(0, lines).SelectMany(l => Enumerable.Repeat((byte)(l + 1), Width * 4)).ToArray());
        }

        static nqEye SimulatedStripeCamera(string pattern)
        {
            // A simulated stripe camera that reads files matching the pattern. The {0} in the
            // pattern is filled with the file index.
            nqEye cam = nqEye.CreateSimulatedCamera(nqEye.CameraModes.Stripe, 1, 0, 0, 0, 0, 2, 2, StripeLines, Width, pattern);
            cam.InitializeImageMemory(2, Width, StripeLines);
            return cam;
        }

        // First byte of every line of the next frame.
        static byte[] NextFrame(nqEye cam, out int id)
        {
            IntPtr image = IntPtr.Zero;
            id = 0;
            // The wait must succeed within 1 s. The buffer is copied out and then unlocked, so the
            // camera can reuse it.
            Assert.Equal(0, cam.WaitForNextImage(1000, ref image, ref id));
            byte[] data = new byte[Width * 4 * StripeLines];
            Marshal.Copy(image, data, 0, data.Length);
            Assert.Equal(0, cam.UnlockSeqBuf(-1, image));
            // Takes one byte per line: the first byte of each line.
            return Enumerable.Range(0, StripeLines).Select(l => data[l * Width * 4]).ToArray();
        }

        [Fact]
        public void SimulatedStripeCamera_ReplaysStream_WrapsAtEnd_RewindsOnExitImageQueue()
        {
            WriteStream(0, 6);
            nqEye cam = SimulatedStripeCamera(Path.Combine(dir, "stream{0}.raw"));
            Assert.Equal(0, cam.CaptureVideo(0));
            int id;
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, NextFrame(cam, out id));
            Assert.Equal(1, id);
            Assert.Equal(new byte[] { 5, 6, 1, 2 }, NextFrame(cam, out id));
            Assert.Equal(2, id);
            TubeHardware.uEye.UEYEIMAGEINFO info = new TubeHardware.uEye.UEYEIMAGEINFO();
            cam.GetImageInfo(id, ref info, Marshal.SizeOf(info));
            // Two frames of 4 lines give a device timestamp of 8.
            Assert.Equal(8ul, info.u64TimestampDevice); // timestamps count lines
            cam.ExitImageQueue();
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, NextFrame(cam, out id));
        }

        [Fact]
        public void SimulatedStripeCamera_WithoutStream_TimesOutInsteadOfCrashing()
        {
            nqEye cam = SimulatedStripeCamera("");
            cam.CaptureVideo(0);
            IntPtr image = IntPtr.Zero;
            int id = 0;
            // With no stream file the wait returns the non-zero status 122 after 10 ms instead of
            // a frame. Leaving the queue afterwards still succeeds.
            Assert.Equal(122, cam.WaitForNextImage(10, ref image, ref id));
            Assert.Equal(0, cam.ExitImageQueue());
        }

        [Fact]
        public void GetNumberOfCameras_SimulationCountsExpected_NoCameraAttachedCountsNone()
        {
            // With the first argument false, the count is the expected number given; with it true,
            // no camera is counted here.
            Assert.Equal(3, nqEye.GetNumberOfCameras(false, 3));
            Assert.Equal(0, nqEye.GetNumberOfCameras(true, 3));
        }

        [Theory]
        // mirrors, hShift, vShift, hidden, sensor, requested, offset -> startX, desiredY, startY, height
        [InlineData(false, false, 5, 3, 0, 1024, 100, 0, 0, 462, 462, 100)]
        [InlineData(false, false, 5, 3, 0, 1024, 100, 1, 0, 463, 462, 102)] // odd top line: start on the even line above, one line more
        [InlineData(true, true, 5, 3, 5, 1024, 100, 0, 5, 465, 460, 106)]   // mirrors shift; hidden lines extend the AOI; height made even
        public void ComputeStripeStartAndStripeHeight_StartsOnEvenLine_EvenHeight(bool lr, bool ud, int hShift, int vShift, int hidden, int sensor, int requested, int offset,
            int expStartX, int expDesiredY, int expStartY, int expHeight)
        {
            int startX, desiredY, startY, height;
            nqEye.ComputeStripeStartAndStripeHeight(lr, hShift, ud, vShift, hidden, sensor, requested, offset, out startX, out desiredY, out startY, out height);
            Assert.Equal(new[] { expStartX, expDesiredY, expStartY, expHeight }, new[] { startX, desiredY, startY, height });
        }

        /// <summary>
        /// Counts frames from both camera threads. Stripe buffers are unlocked after each frame so
        /// the camera can reuse them.
        /// </summary>
        class SimThread : uEyeThreadClass
        {
            public SimThread() : base(1, true, true, false) { }
            public volatile int Frames, TraversingFrames;
            protected override void doEventCameraFrame(IntPtr[] aLastStripes, int[] aTopLines, int[] aMissedTriggers, ulong aHardwareTimestamp, bool aEmergencyError) { Frames++; UnlockAllBuffers(aLastStripes); }
            protected override double GetCurrentSpeed_m_per_sec() { return 0; }
            protected override double GetMinSpeedMissedTriggerDetect_m_per_sec() { return 1; }
            protected override void doEventTraversingCameraThreadInitialized() { }
            protected override void doEventTraversingCameraThreadFinished() { }
            protected override void doEventTraversingCameraFrame(IntPtr lastImage) { TraversingFrames++; }
        }

        SimThread InitSimulatedCameras()
        {
            // Two 8-line streams, one for each simulated camera index.
            WriteStream(0, 8);
            WriteStream(1, 8);
            string stripeIni = nqFile.DefaultCameraIniFilenamePrefix + "_UI124xLE-C_Stripe";
            // Writes both the generic stripe-camera ini and the one for serial SC00000001.
            File.WriteAllText(ConfigFile(stripeIni + ".ini"), "[Camera]");
            File.WriteAllText(ConfigFile(stripeIni + "_SC00000001.ini"), "[Camera]");
            SimThread t = new SimThread();
            int stripeWidth, sensorHeight, tcWidth, tcHeight;
            uint pixelClock;
            string tcSerial = null;
            t.InitCameras(false, 0, 100, 2u, nqEye.nqEyeColorConverter.IS_CONV_MODE_NONE, nqEye.nqEyeColorConverter.IS_CONV_MODE_NONE, 100, 2, false, false, false,
                1, 2, out stripeWidth, StripeLines, 0, new[] { 0 }, 0, StripeLines, out pixelClock, true, false, true, false, "TC00000002", ref tcSerial,
                new[] { "SC00000001" }, new[] { 0 }, new[] { false }, 100, 0, 100, out sensorHeight, 2, out tcWidth, out tcHeight, Width, 100, 2, 0, 0, false, false, false, 0, 0, 0,
                0.5, 200, 1, 1, 1, 1, 0, 0, 10, StripeLines, Width, Path.Combine(dir, "stream{0}.raw"));
            // Stripe width and traversing width come from the 8-pixel stream, and both sensor
            // heights are 1024.
            Assert.Equal(new[] { Width, 1024, Width, 1024 }, new[] { stripeWidth, sensorHeight, tcWidth, tcHeight });
            return t;
        }

        [Fact]
        public void InitCameras_Simulation_AssignsBySerial_MotorSimulatorCalibrated_WhiteBalanceLutFromBmp()
        {
            SimThread t = InitSimulatedCameras();
            using (Bitmap bmp = new Bitmap(Width, StripeLines))
            {
                for (int x = 0; x < Width; x++)
                    for (int y = 0; y < StripeLines; y++)
                        bmp.SetPixel(x, y, Color.FromArgb(255, 32, 128, 64));
                // A uniform white-balance bitmap for serial SC00000001, with R 32, G 128, B 64.
                bmp.Save(ConfigFile(nqFile.DefaultWhiteBalanceFilenamePrefix + "_UI124xLE-C_Stripe_SC00000001.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
            }

            Assert.True(t.CameraInitializedOK);
            // Cameras are shown as "id: serial". The stripe serial lands on camera 1 and the
            // traversing serial on camera 2.
            Assert.Equal("1: SC00000001", t.MasterCamera.ToString());
            Assert.Equal("2: TC00000002", t.TraversingCamera.ToString());
            Assert.IsType<nqStepperMotorSimulator>(t.TraversingCameraStepperMotor);
            // In simulation the traversing camera gets the motor simulator, with a full travel of
            // 100 mm.
            Assert.Equal(100.0, t.TraversingCameraStepperMotor.FullDistanceInMM);

            bool[] useShadow = { false };
            ExclusiveNativeBuffer[] lut = { new ExclusiveNativeBuffer(0, Width, StripeLines, false) }, shadow = { new ExclusiveNativeBuffer(1, Width, StripeLines, false) };
            t.CalculateColorCorrForStripeCameras(useShadow, lut, shadow, 100, 100, 100, false, false, false);
            // Once the LUT is computed into the shadow buffer, the flag tells the caller to use
            // the shadow buffer.
            Assert.True(useShadow[0]);
            // average * 128 / pixel, at most 255: blue 100*128/64 = 200, green 100*128/128 = 100, red 100*128/32 -> 255
            shadow[0].Lock();
            // The buffer is locked while its first pixel is read, then released.
            Assert.Equal(255 << 16 | 100 << 8 | 200, Marshal.ReadInt32(shadow[0].MemoryPtr) & 0xFFFFFF);
            shadow[0].Unlock();

            bool tcStopped, scStopped;
            t.StopCameraThread(out tcStopped, out scStopped, false);
            Assert.False(t.CameraInitializedOK);
        }

        [Fact]
        public void CameraThreads_Simulation_DeliverFrames_StopAndCloseCameras()
        {
            SimThread t = InitSimulatedCameras();
            t.StartCameraThread();
            // The running state is requested again on each spin until the stripe camera reports
            // that it runs.
            Assert.True(SpinWait.SpinUntil(() => { t.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running); return t.IsSCRunning; }, 5000));
            Assert.True(SpinWait.SpinUntil(() => t.Frames >= 3 && t.TraversingFrames >= 3, 5000));
            bool tcStopped, scStopped;
            t.StopCameraThread(out tcStopped, out scStopped, true);
            // Passing true also closes the cameras. Both threads report stopped, and the cameras
            // are no longer initialized.
            Assert.True(tcStopped && scStopped && !t.CameraInitializedOK);
            Assert.False(t.CameraErrors.StripeCameras.ErrorOccured);
        }

        [Fact]
        public void StepperMotorSimulator_Calibrates_DrivesToClampedTarget_ReportingThroughToken()
        {
            // 100 steps of 0.5 mm give a travel of 50 mm.
            nqIStepperMotor motor = new nqStepperMotorSimulator { ResolutionInMM = 0.5, FullDistanceInSteps = 100 };
            List<Tuple<double, bool>> reports = new List<Tuple<double, bool>>();
            ActualisationToken token = (mm, finished, tryCounter) => reports.Add(Tuple.Create(mm, finished));
            Assert.True(motor.WaitForCalibrate(3, token).IsOk);
            // Calibration ends with one finished report at 0 mm.
            Assert.Equal(Tuple.Create(0.0, true), reports.Last());
            reports.Clear();

            motor.SetTargetPositionInMM(1, 80, CancellationToken.None, token);
            Assert.Equal(Tuple.Create(50.0, true), reports.Last()); // clamped to the travel of 100 steps * 0.5 mm
            // The target of 80 mm is clamped to 50. Exactly one report is marked finished, and the
            // progress reports before it lie strictly between 0 and 50 and increase step by step.
            Assert.Equal(1, reports.Count(r => r.Item2));
            double[] progress = reports.Where(r => !r.Item2).Select(r => r.Item1).ToArray();
            Assert.True(progress.Length > 1 && progress[0] > 0 && progress[0] < 50);
            Assert.Equal(progress.OrderBy(p => p), progress);
        }

        class NoCameraEye : nqEye
        {
            /// <summary>
            /// Built in traversing mode with no camera behind it, so every I2C transfer fails and
            /// is counted.
            /// </summary>
            public NoCameraEye() : base(CameraModes.Traversing, 1, 0, 0, 0) { }
        }

        [Fact]
        public void I2C_IOExpanderValueMustFitDataBits_OutputsWrittenOnlyOnRefresh()
        {
            nqEye cam = new NoCameraEye(); // the driver stand-in fails every transfer, so I2CErrors counts the writes
            // 0x2000 does not fit the data bits. It is refused with 125 before any transfer, so no
            // error is counted. 0x1FFF fits, is sent, fails, and counts one write error.
            Assert.Equal(125, cam.I2C.SendIOExpanderOfCamera4InstructionWithClockSignal(nqHardwareConst.InstructionFlag_TraversingCameraTriggerOffset, 0x2000));
            Assert.Equal(0, cam.I2CErrors.Errors);
            Assert.NotEqual(0, cam.I2C.SendIOExpanderOfCamera4InstructionWithClockSignal(nqHardwareConst.InstructionFlag_TraversingCameraTriggerOffset, 0x1FFF));
            Assert.Equal(1, cam.I2CErrors.Write.Errors);

            Assert.Equal(0, cam.I2C.ResetDefectIO(false));
            // The count stays at 1, the earlier write failure: with false, nothing is written.
            // With true the write is attempted and fails, which raises the count to 2.
            Assert.Equal(1, cam.I2CErrors.Errors);
            cam.I2C.ResetInspectionActiveIO(true);
            Assert.Equal(2, cam.I2CErrors.Errors);
        }

        [Fact]
        public void CameraErrors_TimeOutsAreNoErrors_OthersAre()
        {
            tsCameraErrors errors = new tsCameraErrors();
            errors.StripeCameras.IS_TIMED_OUT_Errors += 5;
            // Timeout counts alone do not make an error.
            Assert.False(errors.StripeCameras.ErrorOccured);
            errors.StripeCameras.TIMING_Errors += 2;
            errors.StripeCameras.IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors++;
            // OtherErrors equals the 2 timing errors, so the capture-status timeout count does not
            // add to it. Both count sets are per camera group: the traversing camera stays clean.
            Assert.Equal(2, errors.StripeCameras.OtherErrors);
            Assert.True(errors.StripeCameras.ErrorOccured);
            Assert.False(errors.TraversingCamera.ErrorOccured);
        }
    }
}
