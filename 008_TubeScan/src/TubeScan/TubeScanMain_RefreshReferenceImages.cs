/*
 * Rebuilds everything derived from the reference image in mReference. That covers the dynamic Y
 * registration and X best-match state, the reference histograms, the NCC template at the
 * registration sample zone, and the distance-monitoring profiles.
 */
using TubeControls;
using TubeSystem;
using TubeWpfControls;
using TubeBase;
using TBase = TubeBase;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using TubeAlgorithms;
using AuxiliaryFunctions;
using Native;

namespace TubeScan
{
    partial class TubeScanMain
    {
        /// <summary>
        /// mReference and the sample zone settings must already be set, because every step reads
        /// them. New reference capture calls this right after clamping the zone.
        /// </summary>
        private void CreateNewReferenceTemplateImages()
        {
            TubeBase.GD.Production.CreateDynRegistrationY(TubeBase.GD.Settings.CameraRepeatHeightCorrected_lines);
            TubeBase.GD.Production.CreateDynBestMatchX();
            TubeBase.nqCalc.CalculateHistogramOnReference(TubeBase.GD.Memory.mReference, TubeBase.GD.Settings.HistogramX, TubeBase.GD.Settings.HistogramW, TubeBase.GD.Settings.CameraRepeatHeightCorrected_lines, 255, TubeBase.GD.Production.HistogramRefXData, TubeBase.GD.Production.HistogramRefYData, TubeBase.GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat);
            fastNcc64x64.SetupTemplateImage(TubeBase.GD.Memory.mReference, TubeBase.GD.Settings.RegistrationSampleZoneX, TubeBase.GD.Settings.RegistrationSampleZoneY);
            distanceMonitoring.ProcessReferenceImageProfiles(TubeBase.GD.Memory.mReference);
        }        
    }
}
