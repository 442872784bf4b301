using System;
using System.Threading;
using TubeHardware.uEye;

namespace TubeHardware
{
    public class nqStepperMotorSimulator : nqIStepperMotor
    {
      public StallDetectionResult CalibrateSync(bool showMessage, int currentTryCounter, ActualisationToken aActualisationToken)
      {
        throw new NotSupportedException();
      }

      public StallDetectionResult CalibrateAsync(bool showMessage, int currentTryCounter, ActualisationToken aActualisationToken)
      {
        throw new NotSupportedException();
      }

      public StallDetectionResult WaitForCalibrate(int tryCounter, ActualisationToken actualisationToken)
      {
        throw new NotSupportedException();
      }

      public nqEye CameraProvidingI2C
      {
        get { return _eyeSim;}
        set
        {
        }
      }

      public double FullDistanceInMM
      {
        get { throw new NotSupportedException(); }
      }

      public short FullDistanceInSteps { get; set; }

      public void Initialize()
      {
        throw new NotSupportedException();
      }

      public double ResolutionInMM { get; set; }

      public bool ReversedDirection { get; set; }

      public void SetStallDetectionThresholds(bool reversedDirection, byte thresholdsByte)
      {
        throw new NotSupportedException();
      }

      public void SetTargetPositionInMM(int currentTryCounter, double targetPositionInMM, CancellationToken cancellationToken = new CancellationToken(), ActualisationToken actualisationToken = null)
      {
      }

      public void Stop(bool hardStop = false)
      {
        throw new NotSupportedException();
      }

      public void Uninitialize()
      {
      }

      private nqEye _eyeSim = nqEye.CreateSimulatedCamera(nqEye.CameraModes.Stripe, -1, 0, 0, 0, 0, 0, 0, 1, 1280, null);
    }
}
