/*
 * Exercises the static GD facade: loading settings from a folder, saving and reloading settings,
 * jobs, cylinder and calibration files, and the values derived from them. It also drives the
 * statistics counters, repeat-height averaging, writing the defect storage file and the licence
 * checks. Each test starts from a fresh temporary folder loaded in the constructor, and Dispose
 * removes it. Because every test changes shared static state, the class sits in a named xUnit
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DomainObjects.Inspection;
using TubeBase;
using TubeContracts.Inspection;
using TubeForms;
using TubeRecorder.DefectFile;
using TubeScanProtection;
using TubeSystem;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, so no two tests change GD at the
    /// same time.
    /// </summary>
    [Collection("GD")]
    public class GDTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "gd_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Loads from a folder that does not exist yet, which resets GD to its defaults before each
        /// test.
        /// </summary>
        public GDTests() { GD.ReInitFromDirectory(dir, true, false); }

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void EmptyFolderGivesDefaults()
        {
            GD.Settings.NumberOfLanes = 7;
            GD.ReInitFromDirectory(dir, true, false);
            // Reloading replaces the settings object, so the 7 set just before is lost.
            Assert.Equal(1, GD.Settings.NumberOfLanes);
            // The lanes array keeps a fixed length of 21, whatever NumberOfLanes holds.
            Assert.Equal(21, GD.Settings.Lanes.Length);
            Assert.True(GD.SystemSettings.bMetric);
            Assert.Empty(GD.SystemSettings.CylinderSettings);
            Assert.Same(GD.SystemSettings, GD.Settings.mSystemSettings);
            // Loading does not create the folder; only saving writes to it.
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void SavedSettingsLoadBackIntoFreshGD()
        {
            GD.Settings.NumberOfLanes = 5;
            GD.Settings.Lanes[3].left_pos = 321;
            GD.Settings.Lanes[3].enabled = false;
            GD.Settings.PhysicalRepeatHeight_mm = 123.4567;
            GD.Settings.CameraSerialNumberOfCameraIDMinus1 = new[] { "4101", "4102", "4103" };
            GD.Settings.IlluminationSetting.UVLightFlashDuration_us = 77;
            GD.Settings.LRDefectWindowDefectImageMonoColor = 0xFF00FFu;
            GD.Settings.cameraSerialNumberOfTraversingCamera = "TC1";
            GD.SystemSettings.EncoderResolution_mm = 0.25f;
            GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom = 0.5;
            GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth = 640;
            GD.SystemSettings.StrobeMode = nqStrobeMode.Standard;
            GD.Settings.ExclusionRegions = new List<nqShape> { new nqShape { Location = new Point(1, 2) },
                new nqShapePolygon { Size = new Size(30, 40), PolygonPoints = { new Point(5, 6), new Point(7, 8) } } };
            GD.Settings.mMeasurementSettings.MeasurementZones.Add(new MeasurementData { Id = 1, DesiredValue = 2.5, Reticles = new List<IReticleData> {
                new ReticleData { ParentId = 1, Id = 0, Location = new Point(10, 5), ProcessingAreaWidth = 21, ProcessingAreaHeight = 31 },
                new ReticleData { ParentId = 1, Id = 1, Location = new Point(110, 6), ProcessingAreaWidth = 22, ProcessingAreaHeight = 32 } } });
            GD.SaveSettings();

            // An empty sibling folder yields the defaults, which shows the saved values are not
            // just still held in memory.
            GD.ReInitFromDirectory(Path.Combine(dir, "other"), true, false);
            Assert.Equal(1, GD.Settings.NumberOfLanes);
            GD.ReInitFromDirectory(dir, true, false);

            Assert.Equal(5, GD.Settings.NumberOfLanes);
            Assert.Equal(321, GD.Settings.Lanes[3].left_pos);
            Assert.False(GD.Settings.Lanes[3].enabled);
            Assert.True(GD.Settings.Lanes[4].enabled);
            Assert.Equal(123.4567, GD.Settings.PhysicalRepeatHeight_mm);
            Assert.Equal(new[] { "4101", "4102", "4103" }, GD.Settings.CameraSerialNumberOfCameraIDMinus1);
            Assert.Equal(77u, GD.Settings.IlluminationSetting.UVLightFlashDuration_us);
            Assert.Equal(0xFF00FFu, GD.Settings.LRDefectWindowDefectImageMonoColor);
            // Written through the lower-case member above and read back through this property.
            Assert.Equal("TC1", GD.Settings.CameraSerialNumberOfTraversingCamera);
            Assert.Equal(0.25f, GD.SystemSettings.EncoderResolution_mm);
            Assert.Equal(0.5, GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom);
            Assert.Equal(640, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth);
            Assert.Equal(nqStrobeMode.Standard, GD.SystemSettings.StrobeMode);
            // Saving stamps SaveTicks with a positive value.
            Assert.True(GD.SystemSettings.SaveTicks > 0);
            Assert.Equal(new Point(1, 2), GD.Settings.ExclusionRegions[0].Location);
            // The polygon comes back as its own subtype, with its point list, not as a plain
            // nqShape.
            var polygon = Assert.IsType<nqShapePolygon>(GD.Settings.ExclusionRegions[1]);
            Assert.Equal(new Size(30, 40), polygon.Size);
            Assert.Equal(new[] { new Point(5, 6), new Point(7, 8) }, polygon.PolygonPoints);
            var zone = GD.Settings.mMeasurementSettings.MeasurementZones.Single();
            Assert.Equal(2.5, zone.DesiredValue);
            // Point formats as {X=..,Y=..}, so each reticle reduces to one comparable string.
            Assert.Equal(new[] { "1 0 {X=10,Y=5} 21 31", "1 1 {X=110,Y=6} 22 32" },
                zone.Reticles.Cast<ReticleData>().Select(r => string.Join(" ", r.ParentId, r.Id, r.Location, r.ProcessingAreaWidth, r.ProcessingAreaHeight)));
        }

        [Fact]
        public void SavedJobLoadsBackByName()
        {
            string job = "job_" + Guid.NewGuid().ToString("N");
            try
            {
                GD.Settings.ImagesPerLane = 3;
                GD.Settings.HRDefectInspectionSetting.MinWidth = 9;
                GD.SaveJob(job);
                GD.Settings.ImagesPerLane = 1;
                GD.SystemSettings.bMetric = false;

                // The job folder name is the job name under the jobs path; the other two arguments
                // load job data but not machine settings.
                GD.ReInitFromDirectory(Path.Combine(nqDirectory.pathJobs, job), false, true);

                Assert.Equal(3, GD.Settings.ImagesPerLane);
                Assert.Equal(9, GD.Settings.HRDefectInspectionSetting.MinWidth);
                Assert.False(GD.SystemSettings.bMetric); // a job leaves the machine settings alone
            }
            finally { Directory.Delete(Path.Combine(nqDirectory.pathJobs, job), true); }
        }

        [Fact]
        public void CylinderAndCalibrationSettingsRoundTrip()
        {
            GD.SystemSettings.CylinderSettings.Add(new nqCylinderSetting { Name = "Z", UserEnteredLength_mm = 600, LengthOffset_mm = 0.5 });
            GD.SystemSettings.CylinderSettings.Add(new nqCylinderSetting { Name = "A", UserEnteredLength_mm = 400 });
            GD.SaveCylinderSettings();
            GD.SystemSettings.CylinderSettings.Clear();
            GD.LoadCylinderSettings(); // an edit is cancelled
            // Loading discards the Clear, and the sorted list orders the two cylinders by name.
            Assert.Equal(new[] { "A", "Z" }, GD.SystemSettings.CylinderSettings.ToSortedList().Select(c => c.Name));
            // The real length is the entered length plus the offset: 600 + 0.5.
            Assert.Equal(600.5, GD.SystemSettings.CylinderSettings.ElementFromName("Z").RealLength_mm);

            GD.SystemSettings.TraversingCameraCalibrationSettings.SupportingPoints.Add(new nqTraversingCameraCalibrationPosition { XPosition = 10, YOffset = 3 });
            GD.SaveTCCalibrationSettings();
            // A full reload brings back the calibration point and also the cylinders saved
            // earlier.
            GD.ReInitFromDirectory(dir, true, false);
            var point = GD.SystemSettings.TraversingCameraCalibrationSettings.SupportingPoints.Single();
            Assert.Equal(10, point.XPosition);
            Assert.Equal(3, point.YOffset);
            Assert.Equal("Z", GD.SystemSettings.CylinderSettings.ElementFromName("Z").Name);
        }

        [Fact]
        public void TraversingCameraValuesFollowTheSelectedCylinder()
        {
            GD.Settings.CameraResolution_mm = 0.1;
            GD.Settings.PhysicalRepeatHeight_mm = 200;
            GD.Settings.LengthOffset_mm = 1;
            Assert.Null(GD.Settings.CurrentCylinderSetting);
            // With no cylinder selected, (200 mm + 1 mm offset) / 0.1 mm gives 2010 lines, and the
            // cylinder holds a single label.
            Assert.Equal(2010, GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded);
            Assert.Equal(1, GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder);

            GD.SystemSettings.CylinderSettings.Add(new nqCylinderSetting { Name = "C", UserEnteredLength_mm = 600, LengthOffset_mm = 0.3 });
            GD.Settings.TraversingCameraSelectedCylinderName = "C";
            // Three labels of 200 mm fit on the 600 mm cylinder.
            Assert.Equal(3, GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder);
            // The cylinder's own length and offset are used, 600.3 mm / 0.1 mm = 6003 lines, and
            // the setting's 1 mm offset is not added.
            Assert.Equal(6003, GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded);
            // The corrected distance is shared among the labels: 6003 / 3 = 2001.
            Assert.Equal(2001, GD.Settings.TraversingCamera_CorrectedLabelRepeatHeight_linesInt);
            // Without the offsets, 200 mm / 0.1 mm gives 2000 lines.
            Assert.Equal(2000, GD.Settings.CameraRepeatHeightCorrected_lines);
        }

        [Fact]
        public void CalibrationInterpolatesBetweenSupportingPoints()
        {
            var calibration = GD.SystemSettings.TraversingCameraCalibrationSettings;
            // With no supporting points, a position is returned unchanged.
            Assert.Equal(50.0, calibration.CalculateXPosition(50));
            calibration.SupportingPoints.Add(new nqTraversingCameraCalibrationPosition { XOffset = 2, YOffset = -4 });
            calibration.SupportingPoints.Add(new nqTraversingCameraCalibrationPosition { XPosition = 300, XOffset = 20 });
            calibration.SupportingPoints.Add(new nqTraversingCameraCalibrationPosition { XPosition = 100, XOffset = 0 });
            // The points are added out of order; the first has the default XPosition of 0 and
            // carries the XOffset of 2 and the YOffset of -4 that appear in every expected value.
            Assert.Equal(50 + 2 + 0, calibration.CalculateXPosition(50));
            // Halfway between the offsets 0 at 100 and 20 at 300, the added part is 10.
            Assert.Equal(200 + 2 + 10, calibration.CalculateXPosition(200));
            // Beyond the last point at 300, its offset of 20 is kept.
            Assert.Equal(400 + 2 + 20, calibration.CalculateXPosition(400));
            // The first point's YOffset of -4 moves 10 to 6.
            Assert.Equal(6, calibration.CalculateYPosition(10));
        }

        [Fact]
        public void StatisticsRaiseMinAverageMax()
        {
            var seen = new List<Tuple<long, double, long>>();
            GD.Statistic.NewInspectionStatisticEvent += (min, avg, max) => seen.Add(Tuple.Create(min, avg, max));
            for (int i = 1; i <= nqStatistics.NumberOfSamplesPerStatistic; i++) GD.Statistic.RegisterInspectionTime(i * 10);
            // The samples 10, 20 and so on are the per-statistic sample count times ten, and
            // exactly one event reports min 10, average 105 and max 200, which matches 20 samples.
            Assert.Equal(new[] { Tuple.Create(10L, 105.0, 200L) }, seen);
            GD.Statistic.RegisterInspectionTime(5);
            // A single extra sample does not complete a new set, so no second event is raised.
            Assert.Single(seen);

            StatisticEntry[] collected = null;
            GD.StatisticFI.fiCollectedStatisticEvent += e => collected = e;
            for (int i = 1; i <= nqStatistics.NumberOfSamplesPerStatistic; i++)
            {
                GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.DD_BlobFilter_Native_Ticks, i);
                GD.StatisticFI.SyncCount();
            }
            // The collected array has 11 entries, and the registered entry sits at its enum index.
            Assert.Equal(11, collected.Length);
            Assert.Equal(1, collected[(int)fiStatisticEntry.DD_BlobFilter_Native_Ticks].MinTime);
            Assert.Equal(10.5, collected[(int)fiStatisticEntry.DD_BlobFilter_Native_Ticks].AvgTime);
            Assert.Equal(20, collected[(int)fiStatisticEntry.DD_BlobFilter_Native_Ticks].MaxTime);
        }

        [Fact]
        public void LinesAndSpeedFromArrivingStripes()
        {
            GD.Settings.CameraResolution_mm = 0.1;
            GD.Settings.CameraStripeHeight_lines = 64;
            var acquired = new int[2];
            GD.Statistic.NewStripeArrived(new[] { 0, 0 }, 0UL, acquired, 2);
            GD.Statistic.NewStripeArrived(new[] { 14, 14 }, 10000000UL, acquired, 2); // 15 stripes (14 missed triggers): 960 lines in one second
            // Counter 14 after 0 means 15 stripes of 64 lines, 960 lines per camera.
            Assert.Equal(new[] { 960, 960 }, acquired);
            // The first stripe is counted here too: 16 × 64 = 1024.
            Assert.Equal(1024, GD.Statistic.AccumulatedLines0);
            // 960 lines × 0.1 mm is 96 mm over the one second between the timestamps.
            Assert.Equal(0.096, GD.Statistic.AverageMachineSpeed_m_per_sec, 9);
            GD.Statistic.RepeatProcessed(960, 0);
            // Lag is the accumulated lines minus the lines processed: 1024 − 960 = 64.
            Assert.Equal(64, GD.Statistic.LineLag);
        }

        [Fact]
        public void RepeatHeightAverageRejectsOutliers()
        {
            var height = new nqDynRepeatHeight();
            height.Reset(1000);
            height.Push(1020, 0.0);
            height.Push(1500, 0.0);
            // 1500 is rejected, so the last accepted value stays at 1020.
            Assert.Equal(1020, height.LastAcceptedValue);
            height.Push(1000, 0.5); // half weight
            // The expected average counts 1020 at full weight and 1000 at half weight; the reset
            // value and the rejected 1500 are left out.
            Assert.Equal((1020 + 0.5 * 1000) / 1.5, height.AverageValue, 9);
        }

        [Fact]
        public void DefectStorageFileIsWrittenAndReadsBack()
        {
            GD.Production.DefectStorageDirectory = dir;
            GD.Settings.NumberOfLanes = 4;
            // The file is written to the folder set above and is kept by Production as the current
            // write file.
            nqDefectFile file = GD.Production.CreateDefectStorageFileWrite();
            Assert.Same(file, GD.Production.defectFileWrite);
            // The read-back below expects this test data to hold 3 defect entries and 2 reference
            // entries.
            file.DefectFileCreateTest(1024, 128);
            string name = file.FileName;
            // Disposing closes the write file and clears the reference before the file is opened
            // for reading.
            GD.Production.DisposeDefectStorageFileWrite();
            Assert.Null(GD.Production.defectFileWrite);

            // The reader takes a folder and a base name, so the extension is stripped.
            using (var read = new nqDefectFile(dir, Path.GetFileNameWithoutExtension(name)))
            {
                Assert.Equal(3UL, read.NumberOfDefectEntries);
                Assert.Equal(2UL, read.NumberOfReferenceEntries);
                // The active lane count follows the NumberOfLanes set before the file was created.
                Assert.Equal(4u, read.NumberOfActiveLanes);
            }
        }

        [Fact]
        public void LicenceIsRefusedAndFeaturesStayOff()
        {
            // Neither a serial number nor an empty call installs the hardware interface or
            // emergency operation.
            var code = tsLicense.InstallInterface(new[] { "4101" });
            Assert.NotEqual(LicenseInstallationCode.HardwareProtectionInterfaceInstalled, code);
            Assert.NotEqual(LicenseInstallationCode.EmergencyOperationInstalled, code);
            Assert.NotEqual(LicenseInstallationCode.HardwareProtectionInterfaceInstalled, tsLicense.InstallInterface());
            // With no licence installed, every production feature flag must stay false.
            Assert.False(tsProductionLicense.LicenseFeatureCoarseInspection || tsProductionLicense.LicenseFeatureFineInspectionAndMaskEditor
                || tsProductionLicense.LicenseFeatureDistanceMonitoring || tsProductionLicense.LicenseFeatureReportManagement
                || tsProductionLicense.LicenseFeatureWebMonitoring || tsProductionLicense.LicenseFeaturePlacementQueueAndDefectQueueWindow
                || tsProductionLicense.LicenseFeatureJobManagement || tsProductionLicense.LicenseFeatureDynamicRollMap
                || tsProductionLicense.LicenseFeatureSpeedStrobe);
        }
    }
}
