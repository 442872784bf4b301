/*
 * Tests fine inspection, exclusions and disabled lanes, the defect file with the dynamic roll map,
 * distance monitoring and snapshot recording, all on synthetic TestImages. The constructor
 * re-initialises the static GD state and sets up one camera, W×H memory and two 128-pixel lanes
 * that split the image in half. The FineInspection helper copies the reference into
 * mReferenceClone, generates min/max images and inspection zones, and then inspects a live image
 * at registration (2, 3). It reads from either the shadow or the primary buffers, as the
 * Production flags say. Results are a 4×32 array, and the tests read row 0 with lane i at column i
 * + 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using DomainObjects.Inspection;
using Native;
using TubeAlgorithms;
using TubeBase;
using TubeContracts.Inspection;
using TubeForms;
using TubeRecorder.DefectFile;
using TubeScan;
using TubeSpeedAlgorithms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The class shares the static GD state with the other "GD" tests, so it must not run in
    /// parallel with them.
    /// </summary>
    [Collection("GD")]
    public class ProcessingTests : IDisposable
    {
        const int W = TestImages.W, H = TestImages.H;
        readonly string dir = Path.Combine(Path.GetTempPath(), "ts11_processing_" + Guid.NewGuid().ToString("N"));

        public ProcessingTests()
        {
            Directory.CreateDirectory(dir);
            GD.ReInitFromDirectory(dir, true, false);
            // Memory is rebuilt for each test so that buffers from earlier tests do not carry
            // over.
            GD.Memory = new tsMemory(W, H, 1, W, 8, 0, 0, 0, 0);
            GD.Settings.StripeWidthPerCamera = W;
            GD.Settings.NumberOfStripeCamerasExpected = 1;
            GD.Settings.NumberOfLanes = 2;
            // Lane 0 covers x 0..127 and lane 1 covers x 128..255. A spot at x = 160 therefore
            // falls in lane 1, which is result column 2.
            GD.Settings.Lanes[0] = new LANEstruc { left_pos = 0, width = 128, enabled = true };
            GD.Settings.Lanes[1] = new LANEstruc { left_pos = 128, width = 128, enabled = true };
            GD.Settings.UserControlWindowScaleWidth = GD.Settings.UserControlWindowScaleHeight = 1f;
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary> generates min/max and zones from the reference, inspects a live repeat shifted by (2, 3) </summary>
        int[,] FineInspection(ExclusiveNativeSnapshootBuffer aLive, nqBlobFilter aFilter, List<nqShape> aExclusions = null)
        {
            // Minimum/maximum and zone generation read the reference from mReferenceClone, so it
            // must be filled first.
            ExclusiveNativeBuffer.CloneData(TestImages.Reference(), GD.Memory.mReferenceClone);
            var fine = new nqFineInspection();
            fine.Signed_GenerateMinMaxImagesAndInspectionZones(false, true, true, aExclusions);
            // These flags are read after generation, so inspection picks the same shadow or
            // primary buffer set for the zones and for the min/max maps.
            bool mm = GD.Production.UseShadowBufferMinMax, z = GD.Production.UseShadowBufferInspectionZones;
            var results = new int[4, 32];
            // The registration (2, 3) passed here matches the shift used to build the live images
            // in these tests.
            fine.Signed_FineInspection(z ? GD.Memory.mInspectionZonesByteShadow : GD.Memory.mInspectionZonesByte, mm ? GD.Memory.mFeatureMapByteShadow : GD.Memory.mFeatureMapByte,
                mm ? GD.Memory.mFeatureMapDWordShadow : GD.Memory.mFeatureMapDWord, mm ? GD.Memory.mMinRefGrRGBShadow : GD.Memory.mMinRefGrRGB,
                mm ? GD.Memory.mMaxRefGrRGBShadow : GD.Memory.mMaxRefGrRGB, mm ? GD.Memory.mAvgRefGrRGBShadow : GD.Memory.mAvgRefGrRGB, aLive, 2, 3, aFilter,
                false, true, true, true, results, new nqFineInspection.TimeProfileCreateMinMax(), new nqFineInspection.TimeProfileDefectDetect());
            // The same results array is the one handed to the defect file in the storage test.
            return results;
        }

        static nqBlobFilter Filter()
        {
            // Blobs and areas smaller than 4×4 pixels are filtered out. The 10-pixel test spot
            // passes this filter.
            return new nqBlobFilter(W, H, 1) { MinBlobWidth = 4, MinBlobHeight = 4, MinAreaWidth = 4, MinAreaHeight = 4 };
        }

        [Fact]
        public void FineInspectionFindsNoDefectOnACleanRepeatAndOneBlobInTheLaneOfASpot()
        {
            using (nqBlobFilter filter = Filter())
            {
                // The filter object is reused for both calls, and its blob count reflects only the
                // latest inspection.
                Assert.Equal(0, FineInspection(TestImages.Live(2, 3), filter).Cast<int>().Sum());
                Assert.Equal(0, filter.GetBlobCount());
                // The clean repeat plus a spot of size 10 at (160, 60) should give exactly one
                // blob, counted in lane 1 only.
                int[,] results = FineInspection(TestImages.Live(2, 3, 160, 60, 10), filter);
                Assert.Equal(1, filter.GetBlobCount());
                Assert.Equal(0, results[0, 1]);
                Assert.True(results[0, 2] > 0);
                // Either the primary or the shadow lane areas hold the current values, so the
                // maximum over both is taken. Each lane is half the image, which gives W × H / 2.
                Assert.Equal(W * H / 2, GD.Memory.mLaneAreas.Concat(GD.Memory.mLaneAreasShadow).Max());
            }
        }

        [Fact]
        public void FineInspectionSkipsExclusionRegionsAndDisabledLanes()
        {
            using (nqBlobFilter filter = Filter())
            {
                // The polygon spans (150..190, 50..90) and so contains the whole spot at (160,
                // 60).
                var exclusion = new List<nqShape> { new nqShapePolygon { PolygonPoints = { new Point(150, 50), new Point(190, 50), new Point(190, 90), new Point(150, 90) } } };
                Assert.Equal(0, FineInspection(TestImages.Live(2, 3, 160, 60, 10), filter, exclusion).Cast<int>().Sum());
                // This disables the lane holding the spot. The constructor re-enables it for the
                // next test.
                GD.Settings.Lanes[1].enabled = false;
                Assert.Equal(0, FineInspection(TestImages.Live(2, 3, 160, 60, 10), filter).Cast<int>().Sum());
            }
        }

        [Fact]
        public void DefectWrittenToTheStorageFileIsReadBackByTheDynamicRollMap()
        {
            using (nqBlobFilter filter = Filter())
            using (var file = new nqDefectFile(32, 4, dir, "defects", 100, nqReferenceEntryPixelFormat.refBGRA, 2, W, H))
            {
                ExclusiveNativeSnapshootBuffer live = TestImages.Live(2, 3, 160, 60, 10);
                int[,] results = FineInspection(live, filter);
                bool mm = GD.Production.UseShadowBufferMinMax;
                // The feature map passed here must be the same shadow or primary map that the
                // inspection just used.
                file.DefectFileCreateInspectionEntry(1000, 5, 2, 3, 1, 1, TestImages.Reference(), 0, 1, live, mm ? GD.Memory.mFeatureMapByteShadow : GD.Memory.mFeatureMapByte,
                    filter, results, GD.Memory.mLaneAreas);
                nqTask task;
                // Drains the shared queue so the task taken below can only come from the roll map.
                while (nqTask.ConcurrentTasks.TryTake(out task)) { }
                using (var rollMap = new nqDynamicRollMapProcessingClass(file, false))
                {
                    // Selects the newest entry, the one just written. Indices run from 0 to
                    // TotalNumberOfEntries − 1.
                    rollMap.SelectDefectStorage((int)file.TotalNumberOfEntries - 1);
                    // Waits up to 5 s for the roll map to queue its task.
                    Assert.True(nqTask.ConcurrentTasks.TryTake(out task, 5000));
                }
                Assert.Equal(nqTaskType.SpecialProcessFromRollMapFreeze, task.TaskType);
                // The task carries the registration (2, 3) stored with the entry.
                Assert.Equal(new[] { 2, 3 }, new[] { task.RegX, task.RegY });
                using (Bitmap mask = GD.Memory.mRollMapDefectMaskBuffer.ToBitmap())
                {
                    // Only the RGB bits are compared. (165, 65) lies inside the spot and is
                    // expected white, while (100, 65) in lane 0 is expected black.
                    Assert.Equal(Color.White.ToArgb() & 0xFFFFFF, mask.GetPixel(165, 65).ToArgb() & 0xFFFFFF);
                    Assert.Equal(0, mask.GetPixel(100, 65).ToArgb() & 0xFFFFFF);
                }
            }
        }

        [Fact]
        public void DistanceMonitoringMeasuresTheDistanceOfTwoEdges()
        {
            var image = new ExclusiveNativeBuffer(0, W, 4 * H, false);
            // White band from x = 40 to 99. Its edges at 40 and 100 give a reference distance of
            // 60 pixels, or 30 at resolution 0.5.
            TestImages.Fill(image, -16, H + 16, (x, y) => (x >= 40 && x < 100) ? 0xFFFFFFFF : 0xFF000000);
            var zone = new MeasurementData { DesiredValue = 30, CameraResolution = 0.5,
                Reticles = new List<IReticleData> { new ReticleData { Location = new Point(40, 20), ProcessingAreaWidth = 20, ProcessingAreaHeight = 10 },
                    new ReticleData { Location = new Point(100, 20), ProcessingAreaWidth = 20, ProcessingAreaHeight = 10 } } };
            var monitoring = new nqDistanceMonitoring();
            monitoring.CreateZones(new nqSettings.nqMeasurementSettings { MeasurementZones = { zone } });
            monitoring.ProcessReferenceImageProfiles(image);
            var ring = new ExclusiveNativeBuffer(0, W, 256, true);
            // The live band runs from x = 43 to 106, so its edges are 64 pixels apart. At
            // resolution 0.5 that is 32, the "32.00" expected below.
            TestImages.Fill(ring, 0, 256, (x, y) => (x >= 43 && x < 103 + 4) ? 0xFFFFFFFF : 0xFF000000);
            monitoring.DoMeasure(ring.CreateCircularSnapShot(0, H), 1, 3, 0);
            Assert.Null(zone.DisplayResult); // not started
            monitoring.Start();
            monitoring.DoMeasure(ring.CreateCircularSnapShot(0, H), 1, 3, 0);
            // 32 measured against 30 desired is a deviation of 2, which the default tolerance
            // rejects.
            Assert.Equal("32.00", zone.DisplayResult);
            Assert.True(zone.Failed);
            // With DesiredValue 0 the reference distance of 30 is the target, so the deviation is
            // still 2 and the zone still fails.
            zone.DesiredValue = 0; // the reference's distance
            monitoring.DoMeasure(ring.CreateCircularSnapShot(0, H), 2, 3, 0);
            Assert.True(zone.Failed);
            zone.PositiveToleranceInMillimeter = 2;
            // A positive tolerance of 2 mm covers the 32 − 30 = 2 deviation, so the zone passes.
            monitoring.DoMeasure(ring.CreateCircularSnapShot(0, H), 3, 3, 0);
            Assert.False(zone.Failed);
            // Keeps the ring buffer alive until here, because the snapshots created from it are
            // used up to the last DoMeasure.
            GC.KeepAlive(ring);
        }

        [Fact]
        public void SnapshotRecordingWritesImagesAtTheMinimumDistance()
        {
            int stops = 0;
            // As the checks below show, a new snapshot is accepted only once the previous one is
            // written and the position is at least 1000 past the last accepted one.
            using (var recording = new nqSnapshotRecordingClass(new ExclusiveNativeBuffer(0, W, H, false), true, "Job", 1000, 0.1, dir, ImageFileFormat.Png))
            {
                recording.ThreadStop += (ui, id) => stops++;
                Assert.True(recording.CanAcceptSnapshot(20000));
                // Index 7 and position 20000 end up in the file name Job_000007_2.00m.png checked
                // below.
                recording.AcceptSnaphsot(20000, TestImages.Live(0, 0), 7);
                Assert.False(recording.CanAcceptSnapshot(25000)); // busy or too near
                while (!recording.CanAcceptSnapshot(21000)) Thread.Sleep(10);
                // 20999 is less than 20000 + 1000, so it is still too near.
                Assert.False(recording.CanAcceptSnapshot(20999));
            }
            // Disposing ends the recording thread, and ThreadStop is raised exactly once.
            Assert.Equal(1, stops);
            using (var image = new Bitmap(Path.Combine(dir, "Job", "Job_000007_2.00m.png")))
            {
                Assert.Equal(new Size(W, H), image.Size);
                // Live(0, 0) is unshifted, so pixel (5, 9) should equal the generator value
                // Print(5, 9) in its RGB bits.
                Assert.Equal(TestImages.Print(5, 9) & 0xFFFFFF, (uint)image.GetPixel(5, 9).ToArgb() & 0xFFFFFF);
            }
        }
    }
}
