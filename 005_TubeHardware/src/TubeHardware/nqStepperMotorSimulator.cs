/*
 * Imitates the motor in memory: positions are step counts kept under a lock, and
 * SetTargetPositionInMM moves the actual position toward the target on the calling thread until
 * they meet or the token is cancelled. Calibration drives to zero and resets, reporting both
 * limits found. Stop freezes the target at the current position, so a running move ends on its
 * next poll. No I2C traffic happens.
 */
using System;
using System.Threading;

namespace TubeHardware
{
    /// <summary>
    /// The stepper motor of the traversing camera in simulation: finds both limits at once, drives a tenth of the full distance
    /// per polling interval and reports through the <see cref="ActualisationToken"/> like <see cref="nqStepperMotor"/>.
    /// </summary>
    public class nqStepperMotorSimulator : nqIStepperMotor
    {
      private const int POLLING_INTERVAL = 100; // in [ms]
      private const int POLLING_INTERVALS_PER_FULL_DISTANCE = 10;

      private readonly object lockObject = new object();
      private short actualPositionInSteps;
      private short targetPositionInSteps;
      private readonly byte[] stallDetectionThresholds = new byte[2]; // kept like on the motor board; the simulated motor never stalls

      public StallDetectionResult CalibrateSync(bool showMessage, int currentTryCounter, ActualisationToken aActualisationToken)
      {
        SetTargetPositionInMM(currentTryCounter, 0, CancellationToken.None, aActualisationToken);
        Initialize();
        return new StallDetectionResult { stallMaxPositionFound = true, stallMinPositionFound = true };
      }

      public StallDetectionResult CalibrateAsync(bool showMessage, int currentTryCounter, ActualisationToken aActualisationToken)
      {
        // Calibration runs on the thread pool, and success is returned before it ends.
        System.Threading.Tasks.Task.Run(() => CalibrateSync(showMessage, currentTryCounter, aActualisationToken));
        return new StallDetectionResult { stallMaxPositionFound = true, stallMinPositionFound = true };
      }

      public StallDetectionResult WaitForCalibrate(int tryCounter, ActualisationToken actualisationToken)
      {
        return CalibrateSync(false, tryCounter, actualisationToken);
      }

      public nqEye CameraProvidingI2C
      {
        get { return _eyeSim;}
        // The assigned value is ignored; the getter always returns the camera made by the field
        // initializer.
        set
        {
        }
      }

      public double FullDistanceInMM
      {
        get { return FullDistanceInSteps * ResolutionInMM; }
      }

      public short FullDistanceInSteps { get; set; }

      public void Initialize()
      {
        lock (lockObject)
        {
          actualPositionInSteps = targetPositionInSteps = 0;
        }
      }

      public double ResolutionInMM { get; set; }

      public bool ReversedDirection { get; set; }

      public void SetStallDetectionThresholds(bool reversedDirection, byte thresholdsByte)
      {
        stallDetectionThresholds[reversedDirection ? 1 : 0] = thresholdsByte;
      }

      public void SetTargetPositionInMM(int currentTryCounter, double targetPositionInMM, CancellationToken cancellationToken = new CancellationToken(), ActualisationToken actualisationToken = null)
      {
        // Clamped to zero up to the full travel, with no safety margin, unlike nqStepperMotor.
        targetPositionInMM = Math.Max(0, Math.Min(targetPositionInMM, FullDistanceInMM));
        lock (lockObject)
        {
          targetPositionInSteps = (short)(targetPositionInMM / ResolutionInMM);
        }
        // One tenth of the travel per 100 ms, and at least one step, e.g. 1000 steps move 100 per
        // poll, about one second end to end.
        var stepsPerPollingInterval = Math.Max(1, FullDistanceInSteps / POLLING_INTERVALS_PER_FULL_DISTANCE);
        var finished = false;
        while (!finished && !cancellationToken.IsCancellationRequested)
        {
          Thread.Sleep(POLLING_INTERVAL);
          lock (lockObject)
          {
            var distance = targetPositionInSteps - actualPositionInSteps;
            // Each step is limited to the per-poll size in either direction, so the last poll
            // covers only the remaining distance.
            actualPositionInSteps += (short)Math.Max(-stepsPerPollingInterval, Math.Min(stepsPerPollingInterval, distance));
            finished = actualPositionInSteps == targetPositionInSteps;
          }
          if (actualisationToken != null)
          {
            actualisationToken(actualPositionInSteps * ResolutionInMM, false, currentTryCounter);
          }
        }
        // The final report, flagged true, is also sent after cancellation.
        if (actualisationToken != null)
        {
          actualisationToken(actualPositionInSteps * ResolutionInMM, true, currentTryCounter);
        }
      }

      public void Stop(bool hardStop = false)
      {
        lock (lockObject)
        {
          // A move in progress then sees actual equal to target on its next poll and ends.
          targetPositionInSteps = actualPositionInSteps;
        }
      }

      public void Uninitialize()
      {
        // Moves home with try counter zero and without progress reports.
        SetTargetPositionInMM(0, 0);
      }

      /// <summary>
      /// Created once per motor instance; CameraProvidingI2C returns it.
      /// </summary>
      private nqEye _eyeSim = nqEye.CreateSimulatedCamera(nqEye.CameraModes.Stripe, -1, 0, 0, 0, 0, 0, 0, 1, 1280, null);
    }
}
