using System;
using System.Collections.Generic;
using System.Linq;
using DomainObjects.Inspection;
using Native;
using TubeBase;
using TubeContracts.Enums;

namespace TubeAlgorithms
{
    /// <summary>
    /// Distance monitoring: a measurement zone has two reticles; in the processing area around each reticle (reference image coordinates) the
    /// strongest edge of the gray profile along the zone's orientation is located (columns for horizontal, lines for vertical zones). The
    /// distance of the two edges (mm, the zone's camera resolution) is checked against the desired value (0: the reference's distance)
    /// and its tolerances; the result goes to the zone (MeasurementData.SetResult).
    /// </summary>
    public class nqDistanceMonitoring
    {
        private List<MeasurementData> zones = new List<MeasurementData>();
        private readonly Dictionary<MeasurementData, double> referenceDistances = new Dictionary<MeasurementData, double>();
        private volatile bool running;
        private int lastMeasuredRepeat = -1;

        public void CreateZones(nqSettings.nqMeasurementSettings aMeasurementSettings)
        {
            zones = aMeasurementSettings.MeasurementZones.Where(z => z.Reticles != null && z.Reticles.Count == 2).ToList();
            referenceDistances.Clear();
        }

        public void Start()
        {
            lastMeasuredRepeat = -1;
            running = true;
        }

        public void Stop()
        {
            running = false;
        }

        /// <summary> the distances on the reference image </summary>
        public void ProcessReferenceImageProfiles(ExclusiveNativeBuffer aReference)
        {
            referenceDistances.Clear();
            foreach (MeasurementData zone in zones) referenceDistances[zone] = Measure(aReference, zone, 0, 0);
        }

        /// <summary> measures the registered repeat (live pixel x + aRegX, y + aRegY) once per repeat while started </summary>
        public void DoMeasure(ExclusiveNativeSnapshootBuffer aLive, int aRepeat, int aRegX, int aRegY)
        {
            if (!running || aRepeat == lastMeasuredRepeat) return;
            lastMeasuredRepeat = aRepeat;
            foreach (MeasurementData zone in zones)
            {
                double distance = Measure(aLive, zone, aRegX, aRegY), reference;
                double desired = zone.DesiredValue > 0 ? zone.DesiredValue : referenceDistances.TryGetValue(zone, out reference) ? reference : distance;
                double deviation = distance - desired;
                zone.SetResult(deviation < zone.NegativeToleranceInMillimeter || deviation > zone.PositiveToleranceInMillimeter, distance.ToString("0.00"));
            }
        }

        private static double Measure(ExclusiveNativeBuffer aImage, MeasurementData aZone, int aRegX, int aRegY)
        {
            double resolution = aZone.CameraResolution > 0 ? aZone.CameraResolution : GD.Settings.CameraResolution_mm;
            return Math.Abs(Edge(aImage, aZone.Reticles[1], aZone.Orientation, aRegX, aRegY) - Edge(aImage, aZone.Reticles[0], aZone.Orientation, aRegX, aRegY)) * resolution;
        }

        /// <summary> position (image coordinate along the orientation) of the strongest step of the mean gray profile of the processing area </summary>
        private static unsafe int Edge(ExclusiveNativeBuffer aImage, TubeContracts.Inspection.IReticleData aReticle, MeasurementOrientation aOrientation, int aRegX, int aRegY)
        {
            int width = Math.Max(2, aReticle.ProcessingAreaWidth), height = Math.Max(2, aReticle.ProcessingAreaHeight);
            int left = aReticle.Location.X - width / 2, top = aReticle.Location.Y - height / 2;
            bool horizontal = aOrientation == MeasurementOrientation.Horizontal;
            var profile = new long[horizontal ? width : height];
            aImage.Lock();
            try
            {
                for (int y = 0; y < height; y++)
                {
                    uint* line = nqCalc.LinePtr(aImage, top + y + aRegY);
                    for (int x = 0; x < width; x++) profile[horizontal ? x : y] += nqCalc.Gray(line[Math.Min(Math.Max(left + x + aRegX, 0), aImage.Width - 1)]);
                }
            }
            finally { aImage.Unlock(); }
            int best = 0;
            for (int i = 1; i < profile.Length - 1; i++) if (Math.Abs(profile[i + 1] - profile[i]) > Math.Abs(profile[best + 1] - profile[best])) best = i;
            return (horizontal ? left : top) + best + 1;
        }
    }
}
