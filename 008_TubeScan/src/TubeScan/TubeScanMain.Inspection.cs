/*
 * Builds the min/max reference buffers and the inspection-zone buffers on a worker thread, runs a
 * coarse or fine inspection of each live repeat against them, and switches inspection on and off
 * from the form. Each buffer has a main and a shadow copy. Generation writes into the copy that
 * inspection is not reading and then flips the shared UseShadowBuffer flag, so CoarseInspection
 * and FineInspection use the new data from their next repeat. ActivateInspection clones the
 * reference and starts one generation thread. DeactivateInspection clears readiness, the defect
 * queues and the IO outputs. An interlocked counter shared by both generation threads lets only
 * one run at a time, and readiness is set only if inspection is still enabled when generation
 * finishes.
 */
using System;
using System.Threading;

using System.Runtime.InteropServices;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Native;
using TubeLog;
using TubeBase;
using TubeForms;
using TubeUtilities;
using TubeHardware;
using TubeSystem;
using TubeContracts;
using TubeSpeedAlgorithms;
using TubeRecorder;
using TubePDF;
using TubePDFHistory;
using TubeSpeedBaseAlgorithms;
using TubeWpfControls;
using AuxiliaryFunctions;
using System.Runtime.Remoting.Contexts;
using TubeAlgorithms;
using System.Windows.Media;
using System.Windows;
using System.Diagnostics;


#pragma warning disable 666

namespace TubeScan
{
  public partial class TubeScanMain :  Form, nqIHardwareInfo
  {

    #region dynamic rollmap interface

    #endregion

    #region things related to DefectWindow


    #endregion
    #region threads
    #endregion //threads

    #region flow control
    #endregion //flow control

    #region ProcessNextPage
    #endregion
    #region System Forms Components
    #endregion


    #region Windows WPF Components

    #endregion //WPF controls

    #region Debug Output


    #endregion

    #region live view


    #endregion

    #region teach in sequence activation synchronization


    #endregion
     #region threads for inspection algorithms

    /// <summary>
    /// Coarse generation thread body. obj must be an object[] whose first two elements are
    /// booleans: element 0 requests min/max buffers and element 1 requests inspection zones.
    /// ActivateInspection passes { true, true }.
    /// </summary>
    private void Thread_CoarseMainGenerateMinMaxImagesAndInspectionZones(SynchronizationContext aUI, int aThreadId, object obj)
    {
      int threadID = aThreadId;
      nqLog.LogInfo("New GenerateMinMaxImagesAndInspectionZones for coarse inspection thread with sequency ID {0} is started.", threadID);
      try
      {
        // Prevent to run two instances of this code simultaneously.
        if (Interlocked.Increment(ref threadMinMaxCheck) > 1)
        {
          nqLog.LogWarning("More than one execution thread of Thread_CoraseMainGenerateMinMaxImagesAndInspectionZones started. This instance is terminated gracefully.");
          // threadMinMaxCheck is shared with the fine generation thread, so a coarse run and a
          // fine run also block each other. The rejected instance removes its own increment so the
          // running instance still brings the counter back to zero. The finally block still logs
          // "finished" for the rejected instance.
          Interlocked.Decrement(ref threadMinMaxCheck);
          return;
        }

        // For any other argument type, obj as object[] gives null and the indexing below throws.
        // The catch block then logs the exception and also releases the counter.
        var paramObj = obj as object[];

        var generateMinMax = (bool)paramObj[0];
        var generateInspectionZones = (bool)paramObj[1];

        #region generate or re-generate min and max buffers in relation to the current inspection button layout
        if (generateMinMax)
        {
          // The writer picks the main buffer when the flag is true, which is the opposite of the
          // readers in CoarseInspection. Example: with the flag true, readers use the shadow copy,
          // this code writes mMinRefGrRGB, and the flip at the end of this block moves the readers
          // onto mMinRefGrRGB.
          var mMinBuffer = GD.Production.UseShadowBufferMinMax ? GD.Memory.mMinRefGrRGB : GD.Memory.mMinRefGrRGBShadow;
          var mMaxBuffer = GD.Production.UseShadowBufferMinMax ? GD.Memory.mMaxRefGrRGB : GD.Memory.mMaxRefGrRGBShadow;

          // Min and max are computed per GridX by GridY cell from mReferenceClone, which
          // ActivateInspection copied just before the thread started, using the per-channel light
          // and color tolerances. The results go into the temporary buffers first.
          nqCalc.CalculateMinMaxOnCurrentBufferChannels(GD.Memory.mReferenceClone as ExclusiveNativeBuffer,
            GD.Memory.mMinRefGrRGBTmp, GD.Memory.mMaxRefGrRGBTmp, GD.Settings.DefectInspectionSetting.GridX, GD.Settings.DefectInspectionSetting.GridY,
            GD.Settings.LightInspectionSetting.LightToleranceRed, GD.Settings.LightInspectionSetting.LightToleranceGreen, GD.Settings.LightInspectionSetting.LightToleranceBlue,
            true, GD.Settings.ColorInspectionSetting.ColorToleranceRed, GD.Settings.ColorInspectionSetting.ColorToleranceGreen, GD.Settings.ColorInspectionSetting.ColorToleranceBlue);

          // The min buffer is eroded and the max buffer dilated while being written from the
          // temporary buffers into the target pair. The temporary buffers keep their sizes, which
          // the zone calculation below reads.
          nqMorph.ErodeRawRGBChannels(GD.Memory.mMinRefGrRGBTmp, mMinBuffer);
          nqMorph.DilateRawRGBChannels(GD.Memory.mMaxRefGrRGBTmp, mMaxBuffer);

          if (GD.Settings.GenerateDebugImages)
          {
            nqUtilities.SaveRGBBuffers(mMinBuffer, nqDirectory.pathDebug, nqFile.MinRedFileName, nqFile.MinGreenFileName, nqFile.MinBlueFileName);
            nqUtilities.SaveRGBBuffers(mMaxBuffer, nqDirectory.pathDebug, nqFile.MaxRedFileName, nqFile.MaxGreenFileName, nqFile.MaxBlueFileName);
          }

          // The flag flips only after both target buffers and any debug images are complete, so
          // readers switch over to a finished pair.
          GD.Production.UseShadowBufferMinMax = !GD.Production.UseShadowBufferMinMax;
        }
        #endregion

        #region generate or re-generate inspection zones buffer in relation to the current inspection button layout
        if (generateInspectionZones)
        {
          // Zones and lane areas use the same writer-side rule, driven by the separate
          // UseShadowBufferInspectionZones flag.
          var mInspectionZonesBuffer = GD.Production.UseShadowBufferInspectionZones ? GD.Memory.mInspectionZones : GD.Memory.mInspectionZonesShadow;
          var mLaneAreasBuffer = GD.Production.UseShadowBufferInspectionZones ? GD.Memory.mLaneAreas : GD.Memory.mLaneAreasShadow;

          // Rows and columns come from the temporary min buffer. A zones-only request therefore
          // relies on the sizes left by the last min/max calculation.
          nqCalc.CalculateInspectionZones(mInspectionZonesBuffer, mLaneAreasBuffer, GD.Memory.mMinRefGrRGBTmp.RowsInUse, GD.Memory.mMinRefGrRGBTmp.ColumnsInUse,
            GD.Settings.ImagesPerLane, GD.Settings.NumberOfLanes, GD.Settings.DefectInspectionSetting.GridX, GD.Settings.UserControlWindowScaleWidth, GD.Settings.Lanes);

          if (GD.Settings.bRotateLiveImage)
          {
            // Rotation keeps the zone map aligned with a rotated live image, as ShowNewReference
            // does for the on-screen panels.
            nqCalc.RotateInspectionZones(mInspectionZonesBuffer);
          }

          // An empty zone map only raises the dialog. Generation continues, and the buffers still
          // flip below.
          if (CheckIfNothingToInspect(mInspectionZonesBuffer))
          {
            _inv_ShowNothingToInspectDialogBox();
          }

          if (GD.Settings.GenerateDebugImages)
          {
            nqUtilities.SaveBuffer(mInspectionZonesBuffer, nqDirectory.pathDebug,
              nqFile.GetInspectionZonesFileName(GD.Production.RunCoarseInspection, GD.Production.RunFineInspection));
          }

          GD.Production.UseShadowBufferInspectionZones = !GD.Production.UseShadowBufferInspectionZones;
        }
        #endregion

        // Readiness copies InspectionEnabled instead of being set to true. If DeactivateInspection
        // ran during generation, the flag therefore stays false and inspection waits for a new
        // activation.
        minMaxAndInspectionZonesBuffersReady = GD.Production.InspectionEnabled;
        DebugOutput.DebugShadowEvent(GD.Production.UseShadowBufferMinMax);
        Interlocked.Decrement(ref threadMinMaxCheck);
      }
      catch (Exception e)
      {
        nqLog.LogException(e);
        Interlocked.Decrement(ref threadMinMaxCheck);

        string threadName = Thread.CurrentThread.Name;
        // The thread name is captured before Post because the callback runs on the UI context,
        // where Thread.CurrentThread is no longer this worker.
        aUI.Post((state) => nqExceptionHandler.HandleExceptionWithID(threadName, e, threadID), null);
      }
      finally
      {
        nqLog.LogInfo("New GenerateMinMaxImagesAndInspectionZones for coarse inspection thread with sequency ID {0} is finished.", threadID);
      }
    }

    /// <summary>
    /// Fine generation thread body. It uses the same counter guard and parameters as the coarse
    /// one, but delegates all buffer generation to fineInspection with sharpening fixed off.
    /// </summary>
    private void Thread_FineMainGenerateMinMaxImagesAndInspectionZones(SynchronizationContext aUI, int aThreadId, object obj)
    {
      int threadID = aThreadId;
      nqLog.LogInfo("New GenerateMinMaxImagesAndInspectionZones for fine inspection thread with sequency ID {0} is started.", threadID);
      try
      {
        // Prevent to run two instances of this code simultaneously.
        if (Interlocked.Increment(ref threadMinMaxCheck) > 1)
        {
          nqLog.LogWarning("More than one execution thread of Thread_FineMainGenerateMinMaxImagesAndInspectionZones started. This instance is terminated gracefully.");
          Interlocked.Decrement(ref threadMinMaxCheck);
          return;
        }

        var sharpenMinMax = false;

        var paramObj = obj as object[];

        var generateMinMax = (bool)paramObj[0];
        var generateInspectionZones = (bool)paramObj[1];

        // The zone buffer is chosen with the coarse writer's rule, before the generation call, and
        // that buffer is what the empty-zone check below scans.
        var mInspectionZonesBuffer = GD.Production.UseShadowBufferInspectionZones ? GD.Memory.mInspectionZones : GD.Memory.mInspectionZonesShadow;

        // Exclusion regions from the settings are passed through; the coarse path does not use
        // them.
        fineInspection.Signed_GenerateMinMaxImagesAndInspectionZones(sharpenMinMax, generateMinMax, generateInspectionZones, GD.Settings.ExclusionRegions);

        if (CheckIfNothingToInspect(mInspectionZonesBuffer))
        {
          _inv_ShowNothingToInspectDialogBox();
        }

        // Same readiness rule as the coarse thread: the flag stays false if inspection was
        // switched off during generation.
        minMaxAndInspectionZonesBuffersReady = GD.Production.InspectionEnabled;
        DebugOutput.DebugShadowEvent(GD.Production.UseShadowBufferMinMax);
        Interlocked.Decrement(ref threadMinMaxCheck);
      }
      catch (Exception e)
      {
        nqLog.LogException(e);
        Interlocked.Decrement(ref threadMinMaxCheck);

        string threadName = Thread.CurrentThread.Name;
        aUI.Post((state) => nqExceptionHandler.HandleExceptionWithID(threadName, e, threadID), null);
      }
      finally
      {
        nqLog.LogInfo("New GenerateMinMaxImagesAndInspectionZones for fine inspection thread with sequency ID {0} is finished.", threadID);
      }
    }

    /// <summary>
    /// thread safe
    /// </summary>
    /// <param name="inspectionZonesBuffer"></param>
    /// <returns></returns>
    private unsafe bool CheckIfNothingToInspect(ExclusiveNativeBuffer inspectionZonesBuffer)
    {
      var isNothingToInspect = true;
      inspectionZonesBuffer.Lock();
      IntPtr ptrInspectionZones = inspectionZonesBuffer.MemoryPtr;
      UInt32* pInspectionZones = (UInt32*)ptrInspectionZones.ToPointer();
      for (int y = 0; isNothingToInspect && y < inspectionZonesBuffer.Height; y++)
      {
        for (int x = 0; isNothingToInspect && x < inspectionZonesBuffer.Width; x++)
        {
          isNothingToInspect = ((*pInspectionZones) & 0x00FFFFFF) == 0;
          pInspectionZones++;
        }
      }
      inspectionZonesBuffer.Unlock();
      return isNothingToInspect;
    }
    #endregion //threads
    #region Reference Image Handling
    /// <summary>
    /// When called from a worker thread, the call is re-run synchronously on the UI thread, because
    /// the body changes controls directly.
    /// </summary>
    private void DiscardReferenceImage()
    {
      if (InvokeRequired)
      {
        Invoke(new Action(() => DiscardReferenceImage()));
        return;
      }

      // This counts as a non-user deactivation, so canDoCalculationMinMaxImagesOrInspectionZones
      // is cleared and the inspection button is disabled.
      DeactivateInspection(false, true);

      GD.Production.ReferenceImagePresent = false;
      GD.Production.ReplaceLiveViewByReferenceImage = false;
      SetSyncCorrection(false, false);
      pictureBox_ReferenceImage.Image = null;
      pictureBox_ReferenceImage.Top = 0;
      // The 450-pixel height matches the view height that ShowNewReference uses to centre the
      // repeat zone.
      pictureBox_ReferenceImage.Height = 450;
      panel_RepeatZone.Top = 0;
      panel_RepeatZone.Height = 450;
      nqShapeManager1.DeleteAllShapePanels();
      panel_HistogramZone.Visible = false;
      panel_RegistrationSampleZone.Visible = false;

      // The discard event is raised only after the form state has been reset.
      GD.SystemProvider.RaiseDiscardReferenceImageSequenceEvent();
    }

    private void DiscardReferenceImageSequence()
    {
      if (InvokeRequired)
      {
        Invoke(new Action(() => DiscardReferenceImageSequence()));
        return;
      }

      lock (takeNewReferenceImageSequenceLockObject)
      {
        IsLedCodeWithinLinesRecentlyFound = false;

        // Taking a new reference sequence is re-armed only when continuous mode is set; otherwise
        // it is switched off.
        GD.TCProduction.TakeNewReferenceImageSequence = GD.TCProduction.IsContinuousTakeNewReferenceImageSequence;

        GD.TCProduction.ResetReferenceImageSequenceLength();
      }
    }
    #endregion Reference Image Handling

    #region inspection and finalstop logic

    /// <summary>
    /// Switches the button image and the enabled flag on, then either starts buffer generation at
    /// once or leaves requests for later generation, and opens the views used during inspection.
    /// </summary>
    private void ActivateInspection(bool disableInspectionButton = false)
    {
      button_Inspection.Image = TubeScan.Properties.Resources.button_label_on;
      GD.Production.qDefects.SignalDurationTime_ms = GD.Settings.AlarmSignalDuration_ms;
      GD.Production.InspectionEnabled = true;
      // clearDefectBuffers is set so the defect buffers are cleared from the next repeat on.
      clearDefectBuffers = true;

      // Generation starts now only while canDoCalculationMinMaxImagesOrInspectionZones is true.
      // Otherwise the two generate flags in the else branch request it for later.
      if (canDoCalculationMinMaxImagesOrInspectionZones)
      {

        var paramObj = new object[] { true, true };
        _GenerateMinMaxImagesAndInspectionZonesThreadStart();
        // The reference is cloned before the thread starts, so the coarse thread reads a stable
        // copy while mReference may change.
        Native.ExclusiveNativeBuffer.CloneData(GD.Memory.mReference, GD.Memory.mReferenceClone);
        // The UI context is captured so the worker can post exceptions back. The coarse factory is
        // used when RunCoarseInspection is set, and the fine factory in every other case,
        // including when RunFineInspection is also false.
        var uiSynchronizationContext = SynchronizationContext.Current;

        (GD.Production.RunCoarseInspection
          ? (nqBaseThread)nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory.Instance.CreateThread(uiSynchronizationContext, Thread_CoarseMainGenerateMinMaxImagesAndInspectionZones, paramObj, GenerateMinMaxImagesAndInspectionZonesThreadStop)
          : nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory.Instance.CreateThread(uiSynchronizationContext, Thread_FineMainGenerateMinMaxImagesAndInspectionZones, paramObj, GenerateMinMaxImagesAndInspectionZonesThreadStop)).Start();
      }
      else
      {
        generateMinMaxImages = true;
        generateInspectionZones = true;
      }

      // Only coarse inspection clears and shows the WPF defect window; DeactivateInspection hides
      // it in both modes.
      if (GD.Production.RunCoarseInspection)
      {
        _inv_WPFClearDefectImage();
        defectWindowWPF.Show();
      }

      // These four panels stay disabled while inspection runs; DeactivateInspection re-enables the
      // same four.
      panel_RepeatZone.Enabled = false;
      panel_RegistrationSampleZone.Enabled = false;
      panel_LaneButtons.Enabled = false;
      panel_LaneButtonsExtended.Enabled = false;

      if (IsDynamicRollMap && dynamicRollMapWindow != null)
      {
        dynamicRollMapWindow.VisualRestore();
        dynamicRollMapWindow.Activate();
      }

      // Distance monitoring always starts, but its timer runs only with the licence feature, and
      // DeactivateInspection stops it under the same condition.
      distanceMonitoring.Start();
      if (tsProductionLicense.LicenseFeatureDistanceMonitoring)
        timerDistanceMonitoring.Start();
    }

    /// <summary>
    /// Runs on the UI thread through a synchronous Invoke. userButtonPressed decides whether later
    /// activations may still generate buffers immediately.
    /// </summary>
    private void DeactivateInspection(bool userButtonPressed, bool disableInspectionButton = false)
    {
      if (InvokeRequired)
      {
        Invoke(new Action(() => DeactivateInspection(userButtonPressed, disableInspectionButton)));
        return;
      }

      if (tsProductionLicense.LicenseFeatureDistanceMonitoring)
        timerDistanceMonitoring.Stop();

      // The WPF window has its own dispatcher. It is hidden directly when already on that thread;
      // otherwise the hide is queued without waiting.
      if(defectWindowWPF.Dispatcher.CheckAccess())
      {
        defectWindowWPF.Hide();
      }
      else
      {
        defectWindowWPF.Dispatcher.BeginInvoke((Action)delegate
        {
          defectWindowWPF.Hide();
        });
      }

      // The button is disabled when the caller asks for it or when neither coarse nor fine
      // inspection is selected. Otherwise it keeps its current enabled state.
      if (disableInspectionButton || (!GD.Production.RunCoarseInspection && !GD.Production.RunFineInspection))//No Inspection chosen
      {
        button_Inspection.Enabled = false;
      }
      
      button_Inspection.Image = TubeScan.Properties.Resources.button_label_off;
      if (mEyeThreadClassObject != null)
        mEyeThreadClassObject.MasterCamera.I2C.ResetInspectionActiveIO(true);
      GD.Production.InspectionEnabled = false;
      // Clearing readiness stops CoarseInspection and FineInspection from inspecting or emitting
      // results until a generation thread sets the flag again.
      minMaxAndInspectionZonesBuffersReady = false;
      // The flag can only stay true or become false here. Example: true &= false gives false, and
      // a user press keeps whatever value was already set.
      canDoCalculationMinMaxImagesOrInspectionZones &= userButtonPressed;
      // Deferred generation requests from ActivateInspection are dropped.
      generateMinMaxImages = false;
      generateInspectionZones = false;

      ClearDefectAndRewinderControlQueues();

      panel_RepeatZone.Enabled = true;
      panel_RegistrationSampleZone.Enabled = true;
      panel_LaneButtons.Enabled = true;
      panel_LaneButtonsExtended.Enabled = true;

      // The deactivation is also queued as a task for whatever consumes nqTask.ConcurrentTasks.
      nqTask.ConcurrentTasks.Add(new nqTask(nqTaskType.DeactivateInspection));

      distanceMonitoring.Stop();
    }

    private void ClearDefectAndRewinderControlQueues()
    {
      // The defect, slow-down and final-stop queues are emptied before the matching outputs are
      // reset, and RefreshIO comes last to apply the resets together.
      GD.Production.qDefects.Clear();
      defectQueueWindow.Hide();
      defectQueueWindow.ClearErrorQueue();
      GD.Production.qSlowDown.Clear();
      GD.Production.qFinalStop.Clear();
      if(mEyeThreadClassObject != null)
      {
        mEyeThreadClassObject.MasterCamera.I2C.ResetDefectIO(false);
        mEyeThreadClassObject.MasterCamera.I2C.ResetFinalStopIO(false);
        mEyeThreadClassObject.MasterCamera.I2C.ResetSlowDownIO(false);
        mEyeThreadClassObject.MasterCamera.I2C.RefreshIO(false);
      }
    }

    #endregion

    private void TerminateSystemThreads()
    {
      nqLog.LogInfo("All threads will be now terminated.");
      //### the individual threads need to be terminated in particular order ###
      StopCameraThread(true);
      StopDataProcessingThread();
      StopDynamicRollMapProcessingThread();
      StopSnapshotRecordingThread();

      nqLog.LogInfo("All threads are successully terminated.");
      // Settings are saved only after every thread has stopped, and only if none of the stop calls
      // threw.
      GD.SaveSettings();
    }

    /// <summary>
    /// Thread wrapper for TerminateSystemThreads. A failure is logged and then reported on the UI
    /// context with this thread's name and sequence ID.
    /// </summary>
    private void TerminateSystemThreadsThreadBody(SynchronizationContext aUI, int aThreadId)
    {
      int threadId = aThreadId;
      try
      {
        TerminateSystemThreads();
      }
      catch (Exception e)
      {
        nqLog.LogException(e);
        string threadName = Thread.CurrentThread.Name;
        aUI.Post((state) => nqExceptionHandler.HandleExceptionWithID(threadName, e, threadId), null);
      }
    }

    /// <summary>
    /// Inspects one live repeat against the current min/max and zone buffers and returns true when
    /// at least one defect is found. The per-cell results go into mInspectionResults.
    /// </summary>
    private bool CoarseInspection(int repeatCounterTotal, long aPosIndex, ExclusiveNativeSnapshootBuffer aBuffer,
      int indexOfCurrentRepeatInLiveView, int aRegX, int aRegY, double aRegQuality, bool aSuppressCheck, bool aSpecialFromGUI)
    {
      var result = false;
      // The results array is cleared first, so a skipped repeat leaves no stale values from the
      // previous one.
      Array.Clear(mInspectionResults, 0, mInspectionResults.Length);
      // aSuppressCheck bypasses both readiness and the restart delay. Otherwise, for example with
      // ResumeAfterStart_repeats = 5, repeats 0 to 4 after a machine start are skipped, 5 onward
      // are inspected, and a negative count is always inspected.
      if (aSuppressCheck || (minMaxAndInspectionZonesBuffersReady &&
        (GD.Production.NumberOfRepeatsSinceLastMachineStart < 0 || GD.Production.NumberOfRepeatsSinceLastMachineStart >= GD.Settings.ResumeAfterStart_repeats)))
      {
        #region calculating live average

        // Live cell averages are taken at the registration offset, so the grid lines up with the
        // reference min/max grid.
        nqCalc.CalculateLiveAverageChannels(aRegX, aRegY, aBuffer, GD.Memory.mMinLiveGrRGB, GD.Settings.DefectInspectionSetting.GridX, GD.Settings.DefectInspectionSetting.GridY);
        nqMorph.AverageRawChannel(GD.Memory.mMinLiveGrRGB, GD.Memory.mAvgLiveGrRGB);

        // This is a one-shot capture: the flag is reset before saving, so only this repeat's
        // average image is written.
        if (bCatchNextLiveAverageImage)
        {
          bCatchNextLiveAverageImage = false;
          // Example: aRegX 12, aRegY -3 and a 40 by 30 grid give "live_{0}_SX12_SY-3_NX40_NY30_"
          // plus the UTC time and ".bmp". The {0} placeholder is passed on unchanged.
          string liveImageName = "live_{0}_SX" + aRegX.ToString() + "_SY" + aRegY.ToString() + "_NX" + GD.Memory.mAvgLiveGrRGB.ColumnsInUse.ToString() + "_NY" + GD.Memory.mAvgLiveGrRGB.RowsInUse.ToString() + "_" + DateTime.UtcNow.ToString("HHmmss") + ".bmp";
          nqUtilities.SaveMultichannelColorBuffers(GD.Memory.mAvgLiveGrRGB, nqDirectory.pathDebug, liveImageName);
        }

        if (ShowLiveAverageImage)
        {
          // The average image is shown only for the first repeat in the live view, and only while
          // its red channel is not locked.
          if (!GD.Memory.mAvgLiveGrRGB.R.IsLocked && indexOfCurrentRepeatInLiveView == 0)
          {
            _inv_WPFShowAverageImage(GD.Memory.mAvgLiveGrRGB.R,
              GD.Memory.mAvgLiveGrRGB.R.ColumnsInUse,
              GD.Memory.mAvgLiveGrRGB.R.RowsInUse);
          }
        }
        #endregion

        #region Inspection
        // Readers pick the shadow copy when the flag is true, the opposite of the generator. The
        // min/max flag is read once so min and max come from the same pair even if a flip happens
        // during this call.
        var useShadowBuffersMinMax = GD.Production.UseShadowBufferMinMax;
        var mInspectionZonesBuffer = GD.Production.UseShadowBufferInspectionZones ? GD.Memory.mInspectionZonesShadow : GD.Memory.mInspectionZones;
        var mRefMinBufferGrRGB = useShadowBuffersMinMax ? GD.Memory.mMinRefGrRGBShadow : GD.Memory.mMinRefGrRGB;
        var mRefMaxBufferGrRGB = useShadowBuffersMinMax ? GD.Memory.mMaxRefGrRGBShadow : GD.Memory.mMaxRefGrRGB;

        // The return value is the defect count, and any count above zero makes the repeat
        // defective.
        result = nqCalc.CalculateDefectImageChannels(mInspectionResults, GD.Memory.mDefectResult.R, GD.Memory.mAvgLiveGrRGB, mInspectionZonesBuffer,
          mRefMinBufferGrRGB, mRefMaxBufferGrRGB, GD.Settings.DefectInspectionSetting.GridX, GD.Settings.DefectInspectionSetting.GridY,
          GD.Settings.DefectInspectionSetting.SearchRadius, GD.Settings.DefectInspectionSetting.DefectsInRadius, 1) > 0;
        #endregion
        if (!aSpecialFromGUI && result)
        {
          // Each defective repeat uses up one emergency save until the counter reaches zero.
          // Coarse saves pass the cell count GridX times GridY and no feature map.
          if (mEmergencySaveImages > 0)
          {
            mEmergencySaveImages--;
            GD.SaveAllSettings(nqUtilities.EmergencySaveImages(repeatCounterTotal, aPosIndex, false,
              aRegX, aRegY, GD.Settings.DefectInspectionSetting.GridX * GD.Settings.DefectInspectionSetting.GridY,
              GD.Memory.mReference, GD.Memory.mDefectResult.R as ExclusiveNativeBuffer, aBuffer,
              GD.Memory.mAvgLiveGrRGB,
              mRefMinBufferGrRGB, mRefMaxBufferGrRGB, mInspectionZonesBuffer, null, GD.Production.RunCoarseInspection, GD.Production.RunFineInspection));
          }
        }
        // Calls from the GUI skip both result output and emergency saves, but a coarse call still
        // refreshes the defect image below.
        if (!aSpecialFromGUI)
        {
          OutputInspectionResults(result, aBuffer.Height, GD.Statistic.AccumulatedLines0, aBuffer.TopLine,
            aRegX, aRegY, aRegQuality, aPosIndex);
        }
        if (!GD.Memory.mDefectResult.IsLocked && result && mUpdateDefectImage)
        {
          _inv_WPFShowDefectImage();
        }
      }
      else if (minMaxAndInspectionZonesBuffersReady && !aSpecialFromGUI)
      {
        // When inspection is ready but held back by the restart delay, a defect-free result is
        // still output for this repeat.
        OutputInspectionResults(false, aBuffer.Height, GD.Statistic.AccumulatedLines0, aBuffer.TopLine,
          aRegX, aRegY, aRegQuality, aPosIndex);
      }
      return result;
    }

    /// <summary>
    /// Same gating, result clearing and output rules as CoarseInspection, but detection is
    /// delegated to fineInspection and the defect image is not refreshed.
    /// </summary>
    private bool FineInspection(int repeatCounterTotal, long aPosIndex, ExclusiveNativeSnapshootBuffer aBuffer,
      int aRegX, int aRegY, double aRegQuality, nqBlobFilter aBlobFilter, bool aSuppressCheck,
      bool aSpecialFromGUI, nqFineInspection.TimeProfileCreateMinMax aTimeProfileMinMax, nqFineInspection.TimeProfileDefectDetect aTimeProfileDefectDetect)
    {
      var result = false;
      Array.Clear(mInspectionResults, 0, mInspectionResults.Length);
      if (aSuppressCheck || (minMaxAndInspectionZonesBuffersReady &&
        (GD.Production.NumberOfRepeatsSinceLastMachineStart < 0 || GD.Production.NumberOfRepeatsSinceLastMachineStart >= GD.Settings.ResumeAfterStart_repeats)))
      {
        #region Algorithm Fine
        // Both flags are read once. The byte zone map follows the zones flag, while the average
        // buffer and both feature maps follow the min/max flag.
        var useShadowBuffersMinMax = GD.Production.UseShadowBufferMinMax;
        var useShadowBufferInspectionZones = GD.Production.UseShadowBufferInspectionZones;
        var mInspectionZonesBuffer = useShadowBufferInspectionZones ? GD.Memory.mInspectionZonesShadow : GD.Memory.mInspectionZones;
        var mInspectionZonesByteBuffer = useShadowBufferInspectionZones ? GD.Memory.mInspectionZonesByteShadow : GD.Memory.mInspectionZonesByte;
        var mRefMinBufferGrRGB = useShadowBuffersMinMax ? GD.Memory.mMinRefGrRGBShadow : GD.Memory.mMinRefGrRGB;
        var mRefMaxBufferGrRGB = useShadowBuffersMinMax ? GD.Memory.mMaxRefGrRGBShadow : GD.Memory.mMaxRefGrRGB;
        var mRefAvgBufferGrRGB = useShadowBuffersMinMax ? GD.Memory.mAvgRefGrRGBShadow : GD.Memory.mAvgRefGrRGB;
        var mFeatureMapByte = useShadowBuffersMinMax ? GD.Memory.mFeatureMapByteShadow : GD.Memory.mFeatureMapByte;
        var mFeatureMapDWord = useShadowBuffersMinMax ? GD.Memory.mFeatureMapDWordShadow : GD.Memory.mFeatureMapDWord;

        result = fineInspection.Signed_FineInspection(mInspectionZonesByteBuffer,
          mFeatureMapByte, mFeatureMapDWord, mRefMinBufferGrRGB, mRefMaxBufferGrRGB, mRefAvgBufferGrRGB, aBuffer, aRegX, aRegY, 
          aBlobFilter, applyBlur3x3, combinedAnalyze, compareMinMaxLiveToRef, compareMinMaxRefToLive, mInspectionResults, aTimeProfileMinMax, aTimeProfileDefectDetect);
        #endregion
        if (!aSpecialFromGUI && result)
        {
          if (mEmergencySaveImages > 0)
          {
            mEmergencySaveImages--;
            // Fine saves pass true, a cell count of 1 and the byte feature map, where the coarse
            // path passes false, GridX times GridY and null.
            GD.SaveAllSettings(nqUtilities.EmergencySaveImages(repeatCounterTotal, aPosIndex, true,
              aRegX, aRegY, 1, GD.Memory.mReference, GD.Memory.mDefectResult.R as ExclusiveNativeBuffer,
              aBuffer, GD.Memory.mAvgLiveGrRGB, mRefMinBufferGrRGB, mRefMaxBufferGrRGB, mInspectionZonesBuffer,
              mFeatureMapByte, GD.Production.RunCoarseInspection, GD.Production.RunFineInspection));
          }
        }
        if (!aSpecialFromGUI)
        {
          OutputInspectionResults(result, aBuffer.Height, GD.Statistic.AccumulatedLines0, aBuffer.TopLine,
            aRegX, aRegY, aRegQuality, aPosIndex);
        }
      }
      else if (minMaxAndInspectionZonesBuffersReady && !aSpecialFromGUI)
      {
        OutputInspectionResults(false, aBuffer.Height, GD.Statistic.AccumulatedLines0, aBuffer.TopLine,
          aRegX, aRegY, aRegQuality, aPosIndex);
      }
      return result;
    }

    private double fastNCCRegistration(ExclusiveNativeSnapshootBuffer aBuffer, bool aDisableXSynchronisation, bool aDisableYSynchronisation, int aShiftX, out int aRelX, out int aRelY)
    {
      // The live sample window is the configured registration zone shifted horizontally by
      // aShiftX. The two flags can disable synchronisation on either axis, and the offsets found
      // are returned through aRelX and aRelY.
      fastNcc64x64.SetupLiveImage(aBuffer, GD.Settings.RegistrationSampleZoneX + aShiftX, GD.Settings.RegistrationSampleZoneY);
      return fastNcc64x64.Registration(aDisableXSynchronisation, aDisableYSynchronisation, 0, out aRelX, out aRelY);
    }

    /// <summary>
    /// Must run on the UI thread. It places the registration and histogram panels and the repeat
    /// window over the refreshed reference image and re-enables the inspection button.
    /// </summary>
    private void ShowNewReference() //thread unsafe
    {
      RefreshReferenceImageInTubeScanMain();
      float realX = GD.Settings.RegistrationSampleZoneOnScreenXUIScaled;
      float realY = GD.Settings.RegistrationSampleZoneOnScreenYUIScaled;
      float realW = GD.Settings.RegistrationSampleZoneOnScreenWidthUIScaled;
      float realH = GD.Settings.RegistrationSampleZoneOnScreenHeightUIScaled;
      if (GD.Settings.bRotateLiveImage)
      {
        // A rotated image mirrors the zone on both axes. Example: picture width 800, x 100, width
        // 64 gives realX = 800 - 100 - 64 = 636.
        realX = pictureBox_ReferenceImage.Width - realX - realW;
        realY = pictureBox_ReferenceImage.Height - realY - realH;
      }

      panel_RegistrationSampleZone.Location = new System.Drawing.Point((int)realX, (int)realY);
      panel_RegistrationSampleZone.Visible = true;
      panel_HistogramZone.Visible = true;
      // The repeat zone is the corrected repeat length scaled to the view and centred in the
      // 450-pixel view. Example: a height of 300 gives Top (450 - 300) / 2 = 75.
      panel_RepeatZone.Height = (int)(GD.Settings.CameraRepeatHeightCorrected_lines * GD.Settings.UserControlWindowScaleHeight);
      panel_RepeatZone.Top = (450 - panel_RepeatZone.Height) / 2;
      int YCorrectedForUI = (int)(GD.Production.CameraRepeatY * GD.Settings.UserControlWindowScaleHeight);
      if (GD.Settings.bRotateLiveImage)
      {
        // When rotated, the image is shifted so the repeat start lines up at the bottom of the
        // repeat zone instead of the top.
        pictureBox_ReferenceImage.Top = -pictureBox_ReferenceImage.Height + panel_RepeatZone.Height + YCorrectedForUI;
      }
      else
      {
        pictureBox_ReferenceImage.Top = -YCorrectedForUI;
      }
      SetSyncCorrection(true, true);
      // The button is enabled only when at least one inspection mode is selected, matching the
      // rule DeactivateInspection uses to disable it.
      button_Inspection.Enabled = GD.Production.RunCoarseInspection || GD.Production.RunFineInspection;
      if (GD.Production.ShowDefectImages && GD.Production.RunCoarseInspection)
      {
        defectWindowWPF.ShowReferenceImage();
      }
    }
  }
}
#pragma warning restore 666
