/*
 * Controls a stepper motor whose controller is reached over I2C through a camera. Every command is
 * a byte instruction that SendReceive writes, and status queries read back eight bytes, all under
 * one lock with fixed pauses. Positions are 16-bit step counts decoded from the status replies,
 * and millimetre values are converted with ResolutionInMM. Calibration drives into both limits
 * with stall detection, derives the usable travel from the distance between them, then parks a
 * safety margin above the lower limit and makes that point zero. Moves are polled every half
 * second for up to ten seconds, with progress reported through an ActualisationToken.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TubeLog;
using TubeResources;
using TubeUtilities;

namespace TubeHardware
{
  public struct StallDetectionResult
  {
    public bool stallMaxPositionFound;
    public bool stallMinPositionFound;
    /// <summary>
    /// True only when both limits were found; WaitForCalibrate retries until this holds or its
    /// tries run out.
    /// </summary>
    public bool IsOk
    {
      get { return stallMaxPositionFound && stallMinPositionFound; }
    }
  }

  public class nqStepperMotor : nqIStepperMotor
  {
    private const int I2C_ADDRESS_WRITE = 0xC0;
    private const int I2C_ADDRESS_READ = 0xC1;

    /// <summary>
    /// Every command goes through this camera's I2C calls, so it must be set before any other
    /// member is used, including the ReversedDirection setter.
    /// </summary>
    public nqEye CameraProvidingI2C { get; set; }

    private static readonly byte[] INSTRUCTION_GET_FULL_STATUS_1 =
      new byte[1] { 0x81 };

    private static readonly byte[] INSTRUCTION_GET_FULL_STATUS_2 =
      new byte[1] { 0xFC };

    private static readonly byte[] INSTRUCTION_SOFT_STOP =
      new byte[1] { 0x8F };

    private static readonly byte[] INSTRUCTION_HARD_STOP =
      new byte[1] { 0x85 };

    private static readonly byte[] INSTRUCTION_SET_MOTOR_PARAM =
      new byte[8] { 0x89, 0xFF, 0xFF, 0xF0, 0x81, 0x00, 0x00, 0xAE };

    private static readonly byte[] INSTRUCTION_SET_MOTOR_PARAM_REVERSED_DIRECTION =
      new byte[8] { 0x89, 0xFF, 0xFF, 0xF0, 0x81, 0b00010000, 0x00, 0xAE };

    /// <summary>
    /// Not readonly: SetStallDetectionThresholds writes byte 6 of these static arrays, so the
    /// change applies to every instance.
    /// </summary>
    private static byte[] INSTRUCTION_SET_STALL_PARAM =
      new byte[8] { 0x96, 0xFF, 0xFF, 0xF0, 0x81, 0x02, 0b00010000, 0xEC };

    private static byte[] INSTRUCTION_SET_STALL_PARAM_REVERSED_DIRECTION =
      new byte[8] { 0x96, 0xFF, 0xFF, 0xF0, 0x81, 0x12, 0b00010000, 0xEC };

    private static readonly byte[] INSTRUCTION_RESET_POSITION =
      new byte[1] { 0x86 };

    private static readonly TimeSpan MAX_DRIVE_TIMESPAN =
      TimeSpan.FromSeconds(10);

    private const byte STEP_LOSS_FLAG = 0b01000000;
    private const byte ABS_STALL_FLAG = 0b10000000;

    enum STATUS { STATUS_1, STATUS_2 };

    /// <summary>
    /// Margin kept from each limit; calibration subtracts it twice from the measured travel.
    /// </summary>
    private const short SAFETY_DISTANCE_IN_STEPS_FROM_LIMITS = 64;

    private const int POLLING_INTERVAL = 500; // in [ms]

    private const int WAIT_TIME_AFTER_SENDING_INSTRUCTION = 25; // in [ms]

    /// <summary>
    /// Serializes I2C exchanges, so a write and its following read are never interleaved with
    /// another command.
    /// </summary>
    private object lockObject = new object();

    public short FullDistanceInSteps { get; set; }
    public double ResolutionInMM { get; set; }
    public double FullDistanceInMM { get { return FullDistanceInSteps * ResolutionInMM; } }

    private bool reversedDirection;
    /// <summary>
    /// Current instruction tables, swapped together by ReversedDirection.
    /// </summary>
    private byte[] instructionSetMotorParam = INSTRUCTION_SET_MOTOR_PARAM;
    private byte[] instructionSetStallParam = INSTRUCTION_SET_STALL_PARAM;

    public bool ReversedDirection
    {
      get { return reversedDirection; }
      set
      {
        reversedDirection = value;
        if (reversedDirection)
        {
          instructionSetMotorParam = INSTRUCTION_SET_MOTOR_PARAM_REVERSED_DIRECTION;
          instructionSetStallParam = INSTRUCTION_SET_STALL_PARAM_REVERSED_DIRECTION;
        }
        else
        {
          instructionSetMotorParam = INSTRUCTION_SET_MOTOR_PARAM;
          instructionSetStallParam = INSTRUCTION_SET_STALL_PARAM;
        }
        // Setting the direction sends the new motor parameters at once; the stall parameters take
        // effect on the next FindLimit.
        SendReceive(instructionSetMotorParam);
      }
    }

    public void Initialize()
    {
      // Both status replies are read and discarded before the parameters are sent.
      GetFullStatus(STATUS.STATUS_1);
      GetFullStatus(STATUS.STATUS_2);
      SendReceive(instructionSetMotorParam);
      // After the reset, positions count from wherever the motor stands.
      SendReceive(INSTRUCTION_RESET_POSITION);
    }

    public void Uninitialize()
    {
      // Drives back to zero and waits, giving up silently after ten seconds.
      SetTargetPositionInSteps(0);
      WaitForPosition(0);
    }

    public void SetStallDetectionThresholds(bool reversedDirection, byte thresholdsByte)
    {
      if (reversedDirection)
      {
        // Only the byte is stored; it reaches the controller when FindLimit next sends the stall
        // parameters.
        INSTRUCTION_SET_STALL_PARAM_REVERSED_DIRECTION[6] = thresholdsByte;
        return;
      }
      INSTRUCTION_SET_STALL_PARAM[6] = thresholdsByte;
    }

    public StallDetectionResult CalibrateSync(bool showMessage, int currentTryCounter, ActualisationToken aActualisationToken)
    {
      var ctSource = new CancellationTokenSource();
      var ct = ctSource.Token;
      return CalibrateTask(currentTryCounter, showMessage, aActualisationToken);
    }




    public StallDetectionResult CalibrateAsync(bool showMessage, int currentTryCounter, ActualisationToken aActualisationToken)
    {
      var ctSource = new CancellationTokenSource();
      var ct = ctSource.Token;
      var Result = new StallDetectionResult();

      // The returned struct is read as soon as the task is queued, not when calibration ends;
      // completion is signalled through CalibrateTaskReady.
      var task = System.Threading.Tasks.Task.Run(() =>
          {
            Result = CalibrateTask(currentTryCounter, showMessage, aActualisationToken);
          }, ct);
      return (Result);
    }

    /// <summary>
    /// Set by CalibrateTask when it ends, successfully or not; as an AutoResetEvent, each signal
    /// releases one WaitOne.
    /// </summary>
    AutoResetEvent CalibrateTaskReady = new AutoResetEvent(false);
    public StallDetectionResult WaitForCalibrate(int tryCounter, ActualisationToken aActualisationToken)
    {
      StallDetectionResult Result;
      // CalibrateSync runs to the end on this thread and sets the event, so WaitOne returns at
      // once while DoEvents keeps the window responsive. Tries repeat while the counter stays
      // above zero and a limit is missing: with 3 the motor calibrates up to three times, and with
      // 0 or less it still runs once.
      do
      {
        Result = CalibrateSync(false, tryCounter, aActualisationToken);
        Application.DoEvents();
        CalibrateTaskReady.WaitOne();
        Application.DoEvents();
        tryCounter--;
      } while ((tryCounter > 0) && (!Result.IsOk));
      return (Result);
    }

    public StallDetectionResult CalibrateTask(int currentTryCounter, bool showMessage, ActualisationToken aActualisationToken = null)
    {
      try
      {
        var result = new StallDetectionResult();

        // Max limit first; because FindLimit resets the position, the actual position after the
        // min search equals minus the full travel.
        result.stallMaxPositionFound = FindLimit(false);
        result.stallMinPositionFound = FindLimit(true);

        if (!result.stallMinPositionFound)
        {
          nqLog.LogError("Stall min position was not found!");
        }

        if (!result.stallMaxPositionFound)
        {
          nqLog.LogError("Stall max position was not found!");
        }

        if (showMessage && !result.IsOk)
        {
          MessageBox.Show(String.Format(UserMessages.STALL_DETECTION_ERROR, result.stallMaxPositionFound, result.stallMinPositionFound),
                          "Error on Calibrate",
                          MessageBoxButtons.OK);
        }

        // E.g. an actual position of -2000 at the lower limit gives 2000 - 2 * 64 = 1872 usable
        // steps; Convert.ToInt16 throws if the value does not fit. This runs even when a limit was
        // not found.
        FullDistanceInSteps = Convert.ToInt16(-GetActualPositionInSteps() - 2 * SAFETY_DISTANCE_IN_STEPS_FROM_LIMITS);

        // Reset at the lower limit, drive up by the safety margin, then Initialize resets again so
        // that point becomes zero.
        SendReceive(INSTRUCTION_RESET_POSITION);
        SetTargetPositionInSteps(SAFETY_DISTANCE_IN_STEPS_FROM_LIMITS);
        WaitForPosition(currentTryCounter, CancellationToken.None, aActualisationToken);

        Initialize();
        return (result);
      }
      finally
      {
        // Signals on exceptions too, so a waiter is released when an I2C exchange fails.
        CalibrateTaskReady.Set();
      }
    }

    public void SetTargetPositionInMM(int currentTryCounter, double targetPositionInMM, CancellationToken cancellationToken = default(CancellationToken), ActualisationToken actualisationToken = null)
    {
      // Clamped to zero up to the full travel minus one more margin, e.g. 1872 steps at 0.01 mm
      // allow at most 18.72 - 0.64 = 18.08 mm; the cast to short truncates toward zero.
      if (targetPositionInMM < 0)
        targetPositionInMM = 0;
      if (targetPositionInMM > FullDistanceInMM - SAFETY_DISTANCE_IN_STEPS_FROM_LIMITS * ResolutionInMM)
        targetPositionInMM = FullDistanceInMM - SAFETY_DISTANCE_IN_STEPS_FROM_LIMITS * ResolutionInMM;
      SetTargetPositionInSteps((short)(targetPositionInMM / ResolutionInMM));
      WaitForPosition(currentTryCounter, cancellationToken, actualisationToken);
    }

    public void Stop(bool hardStop = false)
    {
      // Then polls until actual equals target or ten seconds pass.
      SendReceive(hardStop ? INSTRUCTION_HARD_STOP : INSTRUCTION_SOFT_STOP);
      WaitForPosition(0);
    }

    private byte[] GetFullStatus(STATUS status)
    {
      // STATUS_1 is the first enum value, so comparing with 0 picks it; both replies are eight
      // bytes long.
      return (SendReceive(status == 0 ? INSTRUCTION_GET_FULL_STATUS_1 : INSTRUCTION_GET_FULL_STATUS_2, 8));
    }

    private bool GetStepLoss()
    {
      // Flags are tested in fixed reply bytes: byte 4 of the first status here, byte 7 of the
      // second in GetStalled.
      return ((GetFullStatus(STATUS.STATUS_1)[4] & STEP_LOSS_FLAG) == STEP_LOSS_FLAG);
    }

    private bool GetStalled()
    {
      return ((GetFullStatus(STATUS.STATUS_2)[7] & ABS_STALL_FLAG) == ABS_STALL_FLAG);
    }

    private bool FindLimit(bool minLimit)
    {
      // Position is zeroed, stall parameters are loaded and the target is set to the extreme short
      // value, so the motor runs until it stalls or ten seconds pass; normal motor parameters are
      // restored even when no stall was seen.
      SendReceive(INSTRUCTION_RESET_POSITION);
      SendReceive(instructionSetStallParam);
      SetTargetPositionInSteps(minLimit ? Int16.MinValue : Int16.MaxValue);
      var result = WaitForStall();
      SendReceive(instructionSetMotorParam);
      return (result);
    }

    private void GetPositionsInSteps(out short actualPosition, out short targetPosition)
    {
      var status = GetFullStatus(STATUS.STATUS_2);

      // The reply stores each position high byte first; swapping gives the low-first order
      // BitConverter reads on little-endian machines, e.g. bytes 0x07, 0xD0 give 2000.
      var actualPositionBytes = new byte[] { status[2], status[1] };
      var targetPositionBytes = new byte[] { status[4], status[3] };

      actualPosition = BitConverter.ToInt16(actualPositionBytes, 0);
      targetPosition = BitConverter.ToInt16(targetPositionBytes, 0);
    }

    private short GetActualPositionInSteps()
    {
      short actualPosition;
      short targetPosition;
      GetPositionsInSteps(out actualPosition, out targetPosition);
      return (actualPosition);
    }

    private void SetTargetPositionInSteps(short targetPositionInSteps)
    {
      // Sent high byte first after a fixed three-byte prefix, e.g. 64 gives 0x00 then 0x40.
      var steps = BitConverter.GetBytes(targetPositionInSteps);

      var instruction = new byte[] { 0x8B, 0xFF, 0xFF,  
        steps[1], steps[0] };

      SendReceive(instruction);
    }

    private bool WaitForStall()
    {
      var result = false;
      // The sleep comes before each check, so even an immediate stall costs one 500 ms interval;
      // after ten seconds without a stall the result is false.
      for (var now = DateTime.UtcNow; (!result) && (DateTime.UtcNow - now < MAX_DRIVE_TIMESPAN); result = GetStalled())
      {
        Thread.Sleep(POLLING_INTERVAL);
      }

      // One more first-status read follows the wait; its data is discarded.
      GetFullStatus(STATUS.STATUS_1);
      return (result);
    }

    private void WaitForPosition(int currentTryCounter, CancellationToken cancellationToken = default(CancellationToken), ActualisationToken actualisationToken = null)
    {
      var result = false;

      var stopwatchStart = DateTime.UtcNow;
      // Ends when actual equals target, on cancellation or after ten seconds, and raises no error
      // in any of these cases.
      while (!result && !cancellationToken.IsCancellationRequested && ((DateTime.UtcNow - stopwatchStart) < MAX_DRIVE_TIMESPAN)) // less than 10 seconds
      {
        Thread.Sleep(POLLING_INTERVAL);
        short actualPosition;
        short targetPosition;
        GetPositionsInSteps(out actualPosition, out targetPosition);
        if (actualisationToken != null)
        {
          // Position is reported in millimetres, e.g. 1000 steps at 0.01 mm give 10 mm, flagged
          // false while moving.
          var actualStageXPositionWithOffset = actualPosition * ResolutionInMM;
          actualisationToken(actualStageXPositionWithOffset, false, currentTryCounter);
        }
        result = (actualPosition == targetPosition);
      }

      // The final report, flagged true, is sent however the loop ended, using a fresh status read.
      if (actualisationToken != null)
      {
        short actualPosition;
        short targetPosition;
        GetPositionsInSteps(out actualPosition, out targetPosition);
        var actualStageXPositionWithOffset = actualPosition * ResolutionInMM;
        actualisationToken(actualStageXPositionWithOffset, true, currentTryCounter);
      }
    }

    private byte[] SendReceive(byte[] instruction, byte numberOfBytesToReceive = 0)
    {
      string error = null;
      byte[] receive = null;

      lock (lockObject)
      {
        // A non-zero write result skips the read and ends in an exception once the lock is
        // released.
        if (CameraProvidingI2C.WriteI2C(I2C_ADDRESS_WRITE, 0x20000000, false, instruction, 0) == 0)
        {
          // Fixed 25 ms pauses follow both the write and the read, so each status query takes at
          // least 50 ms.
          Thread.Sleep(WAIT_TIME_AFTER_SENDING_INSTRUCTION);
          if (numberOfBytesToReceive > 0)
          {
            receive = new byte[numberOfBytesToReceive];
            if (CameraProvidingI2C.ReadI2C(I2C_ADDRESS_READ, 0x20000000, ref receive) == 0)
            {
              Thread.Sleep(WAIT_TIME_AFTER_SENDING_INSTRUCTION);
            }
            else
            {
              error = ("StepperMotor.SendReceive: I2C.Read failed.");
            }
          }
        }
        else
        {
          error = ("StepperMotor.SendReceive: I2C.Write failed.");
        }
      }

      // Thrown outside the lock; write-only commands return null.
      if (error != null)
      {
        throw new Exception(error);
      }
      return (receive);
    }
  }
}
