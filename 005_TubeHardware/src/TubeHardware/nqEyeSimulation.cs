/*
 * Stands in for a camera driver by replaying raw image data from a file. Each simulated camera
 * opens its own stream in InitCamera. While live video is on, every WaitForNextImage call sleeps
 * the configured delay, reads one stripe into a single native buffer and hands out its pointer
 * with a cycling buffer ID. That buffer is created on the first AllocImageMem and disposed when
 * the matching FreeImageMem count reaches zero; it stays locked from WaitForNextImage until
 * UnlockSeqBuf. A running line count feeds GetImageInfo as the device timestamp and restarts when
 * ExitImageQueue rewinds the file, while SimulateMissingTriggers makes the next read consume extra
 * stripes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TubeInterop;
using TubeLog;
using TubeSystem;
using TubeUtilities;

using IS_SUCCESS = TubeHardware.uEye.Defines.Status;

namespace TubeHardware
{
  using Native;
  using SENSORINFO = uEye.SENSORINFO;
  using CAMINFO = uEye.CAMINFO;
  using UEYEIMAGEINFO = uEye.UEYEIMAGEINFO;
  using IS_RECT = uEye.IS_RECT;

  public class nqEyeSimulation
  {
    /// <summary>
    /// Chooses which buffer count bounds the image IDs in WaitForNextImage and which prefix
    /// GetCameraInfo puts on the serial number.
    /// </summary>
    protected internal nqEye.CameraModes mCameraMode;

    public bool IsOpen()
    {
      return mIsOpen;
    }
    /// <summary>
    /// Camera handle; the handle minus one fills the file name pattern, and the handle itself is
    /// padded into the simulated serial number.
    /// </summary>
    private int m_hCam;
    private bool mIsOpen;
    private bool mIsLiveVideo;
    /// <summary>
    /// Zero-based index into the simulated ring of driver buffers; WaitForNextImage reports it plus
    /// one as the image ID.
    /// </summary>
    private int mCurrentImageID;
    /// <summary>
    /// Last rectangle passed to AOI(); only its width is used, to size the reads and skips of the
    /// deprecated readers.
    /// </summary>
    private IS_RECT mStripeAOI;
    /// <summary>
    /// One native buffer shared by every simulated image, so each stripe read overwrites the
    /// previous one.
    /// </summary>
    private ExclusiveNativeBuffer mStripeBuffer;
    private FileStream mFileStream;
    private Microsoft.Win32.SafeHandles.SafeFileHandle mSafeFileHandle;
    /// <summary>
    /// Sleep in milliseconds before each live image, which paces the replay.
    /// </summary>
    private int mInputSimulationDelayMS;
    // Camera driver continuous buffer handling
    private int mNoOfStripeBuffers; // with a memory of mNoOfStripeBuffers STRIPE_HEIGHTS the stripe camera scenario is simulated
    private int mNumberOfCameraDriverImageBuffersForTraversingCamera; // with a memory of mNumberOfCameraDriverImageBuffersForTraversingCamera TRAVERSING_CAM_BUFFER_HEIGHTS the traversing camera scenario is simulated
    /// <summary>Size of nqEye buffers for file reading.</summary>
    private int mCameraStripeHeight_lines;
    /// <summary>Stripe width expected from single camera.</summary>
    private int mStripeWidthPerCamera;
    private string mInputSimulationStreamFileNamePattern;

    /// <summary>
    /// Count of AllocImageMem calls not yet matched by FreeImageMem; the buffer exists while this
    /// is above zero.
    /// </summary>
    protected int StripeBufferAllocation;
    protected bool _ev2SensorCompensationActive = false;

    /// <summary>Lines are read from stream but encoder lines are skipped.</summary>
    /// <remarks>Used only in ReadToBuffer()</remarks>
    private int mEncoderOffset = 0;
    private const int _skipped_lines = 1;

    /// <summary>
    /// Lines replayed since the last rewind, summed over all reads, including stripes consumed for
    /// simulated missing triggers.
    /// </summary>
    private ulong totalLinesRead = 0;

    /// <summary>
    /// Only stores the settings; the file is opened later by InitCamera.
    /// </summary>
    public nqEyeSimulation(nqEye.CameraModes aCameraMode, int hCam, int aInputSimulationDelayMS, int aNoOfStripeBuffers, int aNumberOfCameraDriverImageBuffersForTraversingCamera, int aCameraStripeHeight_lines, int aStripeWidthPerCamera, string aInputSimulationStreamFileNamePattern)
    {
      mCameraMode = aCameraMode;
      m_hCam = hCam;
      mInputSimulationDelayMS = aInputSimulationDelayMS;
      mNoOfStripeBuffers = aNoOfStripeBuffers;
      mNumberOfCameraDriverImageBuffersForTraversingCamera = aNumberOfCameraDriverImageBuffersForTraversingCamera;
      mCameraStripeHeight_lines = aCameraStripeHeight_lines;
      mStripeWidthPerCamera = aStripeWidthPerCamera;
      mInputSimulationStreamFileNamePattern = aInputSimulationStreamFileNamePattern;
    }

    public int InitCamera()
    {
      // Without a pattern no file is opened, mIsOpen stays false and WaitForNextImage takes its
      // timeout path.
      if (!String.IsNullOrWhiteSpace(mInputSimulationStreamFileNamePattern))
      {
        // The pattern is formatted with the handle minus one, so with a pattern of cam{0}.raw
        // handle 1 opens cam0.raw; FileMode.Open throws if the file is missing.
        mFileStream = new FileStream(String.Format(mInputSimulationStreamFileNamePattern, m_hCam - 1),
                                     FileMode.Open,
                                     FileAccess.Read);
        mSafeFileHandle = mFileStream.SafeFileHandle;
        mIsOpen = true;
        // Skips leading data in the file; the distance is computed from the AOI width stored at
        // this moment.
        deprecated_SkipLines(_skipped_lines);
      }
      else
      {
        nqLog.LogWarning("nqEyeSimulation: No input simulation stream file name pattern is given: simulated camera {0} delivers no images.", m_hCam);
      }
      myStopWatch.Restart();
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int ExitCamera()
    {
      mIsOpen = false;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int ForceTrigger()
    {
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public static string GetDLLVersion()
    {
      return String.Format("Brilato Systems Simulator Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
    }

    public int CaptureVideo(int wait)
    {
      // This exact value returns 1 if live video already runs and success otherwise, without
      // changing any state; any other value starts live video.
      if (wait == 32768)
      {
        return mIsLiveVideo ? 1 : (int)IS_SUCCESS.IS_SUCCESS;
      }
      mIsLiveVideo = true;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int StopLiveVideo(int mode)
    {
      mIsLiveVideo = false;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    /// <summary>
    /// Freezing reads no frame; like StopLiveVideo it only ends live video, so later waits time
    /// out.
    /// </summary>
    public int FreezeVideo(int wait)
    {
      mIsLiveVideo = false;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int AOI(uint nMode, IntPtr pParam, uint SizeOfParam)
    {
      // Copies the rectangle out of caller memory; nMode and SizeOfParam are ignored, so pParam
      // must point to an IS_RECT.
      mStripeAOI = (IS_RECT)(Marshal.PtrToStructure(pParam, typeof(IS_RECT)));
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int ClearSequence()
    {
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int AllocImageMem(int width, int height, int bits, ref IntPtr ppcImg, ref int pid)
    {
      // Only the first allocation creates the buffer, sized by that call's width and height; later
      // calls only count, and neither ppcImg nor pid is set.
      if (StripeBufferAllocation == 0)
      {
        mStripeBuffer = new ExclusiveNativeBuffer(-1, width, height, false);
      }

      StripeBufferAllocation++;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }


    public int Renumerate(int mode)
    {
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int FreeImageMem(IntPtr pImgMem, int id)
    {
      // Frees beyond zero are ignored; the buffer is disposed exactly when the count drops from
      // one to zero.
      if (StripeBufferAllocation > 0)
      {
        StripeBufferAllocation--;
        if (StripeBufferAllocation == 0)
        {
          mStripeBuffer.SafeDispose();
        }
      }
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int SetImageMem(IntPtr pImgMem, int id)
    {
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int AddToSequence(IntPtr pMem, int nId)
    {
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int GetSensorInfo(nqEye.CameraModes cameraMode, ref SENSORINFO sensorInfo)
    {
      var sensorName = "";
      var maxHeigth = 0;
      // Both modes report the same sensor; any other mode leaves an empty name and a maximum
      // height of zero.
      switch (cameraMode)
      {
        case nqEye.CameraModes.Stripe:
          sensorName = "UI124xLE-C";
          maxHeigth = 1024;
          break;
        case nqEye.CameraModes.Traversing:
          sensorName = "UI124xLE-C";
          maxHeigth = 1024;
          break;
      }
      sensorInfo.SensorID = 1;
      sensorInfo.strSensorName = sensorName;
      // Width comes from the per-camera stripe width given to the constructor.
      sensorInfo.nMaxWidth = mStripeWidthPerCamera;
      sensorInfo.nMaxHeight = maxHeigth;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int GetCameraInfo(ref CAMINFO pCameraInfo)
    {
      pCameraInfo.Date = "01.01.2014";
      pCameraInfo.id = "CISimulator";
      string serNo = null;
      // The serial number is a mode prefix plus the handle padded to eight digits, e.g. a stripe
      // camera with handle 3 gets SC00000003; other modes get null.
      switch (mCameraMode)
      {
        case nqEye.CameraModes.Stripe:
          serNo = String.Format("SC{0}", m_hCam.ToString().PadLeft(8, '0'));
          break;
        case nqEye.CameraModes.Traversing:
          serNo = String.Format("TC{0}", m_hCam.ToString().PadLeft(8, '0'));
          break;
      }
      pCameraInfo.SerNo = serNo;
      pCameraInfo.Version = "Brilato Camera Simulator";
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int ExitImageQueue()
    {
      mCurrentImageID = 0;
      // Rewinds only when a usable file handle exists; the line count, and so the device
      // timestamp, restarts together with the file.
      if (mSafeFileHandle != null && !mSafeFileHandle.IsInvalid && mSafeFileHandle.DangerousGetHandle() != IntPtr.Zero)
      {
        long lDistanceToMove = 0;
        long lNewPos;
        Kernel32.SetFilePointerEx(mSafeFileHandle, lDistanceToMove, out lNewPos, Kernel32.MoveMethod.Begin);
        totalLinesRead = 0;
      }
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int UnlockSeqBuf(int nNum, IntPtr pcMem)
    {
      // Unlocking an unlocked buffer is skipped, so extra calls do nothing.
      if (mStripeBuffer.IsLocked)
      {
        mStripeBuffer.Unlock();
      }
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int InitImageQueue(int Mode)
    {
      // Unlike ExitImageQueue, this leaves the file position and the line count untouched.
      mCurrentImageID = 0;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int SetShutterMode(uint shutterMode)
    {
      _shutterMode = shutterMode;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }


    public int SetE2VSensorCompensation(bool isCompensationActive)
    {
      _ev2SensorCompensationActive = isCompensationActive;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public int GetShutterMode(out uint shutterMode)
    {
      shutterMode = _shutterMode;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    /// <summary>
    /// Only stored and returned; it has no effect on the replay.
    /// </summary>
    protected uint _shutterMode = 2u;

    private Stopwatch myStopWatch = new Stopwatch();

    public int EncoderOffset
    {
      set { mEncoderOffset = value; }
      get { return mEncoderOffset; }
    }

    public ulong TotalLinesRead
    {
      get { return totalLinesRead; }
    }

    public int WaitForNextImage(uint timeout, ref IntPtr ppcImg, ref int pid)
    {
      // The live path needs both live video and an open file; otherwise the caller waits the whole
      // timeout and gets IS_TIMED_OUT with a null pointer and ID zero.
      if (mIsLiveVideo && mSafeFileHandle != null)
      {
        Thread.Sleep(mInputSimulationDelayMS);
        // The buffer stays locked after this method returns, until UnlockSeqBuf releases it.
        mStripeBuffer.Lock();
        ppcImg = mStripeBuffer.MemoryPtr;
        totalLinesRead += ReadToBuffer();

        // IDs are one-based: with three buffers the sequence is 1, 2, 3, 1 and so on.
        pid = mCurrentImageID + 1;
        var bufferCount = 0;
        switch (mCameraMode)
        {
          case nqEye.CameraModes.Stripe:
            bufferCount = mNoOfStripeBuffers;
            break;
          case nqEye.CameraModes.Traversing:
            bufferCount = mNumberOfCameraDriverImageBuffersForTraversingCamera;
            break;
        }
        // The ring size depends on the mode; the index wraps back to zero after bufferCount
        // images.
        mCurrentImageID = ((mCurrentImageID + 1) % bufferCount);
        return (int)IS_SUCCESS.IS_SUCCESS;
      }
      Thread.Sleep((int)timeout);
      // The timeout path still takes and releases the lock once before reporting no image.
      mStripeBuffer.Lock();
      ppcImg = IntPtr.Zero;
      mStripeBuffer.Unlock();
      pid = 0;
      return (int)IS_SUCCESS.IS_TIMED_OUT;
    }

    public int GetImageInfo(int nImageBufferID, ref UEYEIMAGEINFO pImageInfo, int nImageInfoSize)
    {
      // The device timestamp is the running line count, e.g. 1024 after the first 1024-line
      // stripe; nImageBufferID is ignored.
      pImageInfo.u64TimestampDevice = totalLinesRead;
      return (int)IS_SUCCESS.IS_SUCCESS;
    }

    public void SimulateMissingTriggers(int aCount)
    {
      // Zero is accepted and changes nothing; counts add up until the next read consumes them.
      if (aCount < 0) throw new ArgumentException("Value must be positive", "aCount");
      lock (ReadToBufferLock)
      {
        missigTriggersToSimulate += aCount;
      }
    }

    /// <summary>
    /// Guards the missing-trigger count shared by SimulateMissingTriggers and ReadToBuffer.
    /// </summary>
    private object ReadToBufferLock = new object();

    private volatile int missigTriggersToSimulate = 0;

    private ulong ReadToBuffer()
    {
      lock (ReadToBufferLock)
      {
        // The count is copied first, because the loop below runs the field down to minus one.
        var missingTriggers = missigTriggersToSimulate;
        var linesRead = (long)0;
        // Runs once plus once per simulated missing trigger, each pass reading one stripe over the
        // same buffer, so only the last stripe remains; e.g. two missing triggers read three
        // stripes.
        do
        {
          var partBuffer = mStripeBuffer.MemoryPtr;
          // Bytes per stripe are (lines minus encoder offset) times width times four bytes per
          // pixel, e.g. (1024 - 0) * 1280 * 4 = 5242880.
          var bytesToRead = (uint)((mCameraStripeHeight_lines - mEncoderOffset) * mStripeWidthPerCamera * 4);
          uint bytesRead;
          Kernel32.ReadFile(mSafeFileHandle, partBuffer, bytesToRead, out bytesRead, IntPtr.Zero);
          // Division binds before the shift, so this is bytes / width / 4, the number of whole
          // lines read.
          linesRead += bytesRead / mStripeWidthPerCamera >> 2;
          // A short read means the file ended; the rest of the stripe is read from the file start,
          // so the replay loops.
          if (bytesRead < bytesToRead)
          {
            partBuffer += (int)bytesRead;
            long n;
            Kernel32.SetFilePointerEx(mSafeFileHandle, 0, out n, Kernel32.MoveMethod.Begin);
            bytesToRead -= bytesRead;
            Kernel32.ReadFile(mSafeFileHandle, partBuffer, bytesToRead, out bytesRead, IntPtr.Zero);
            linesRead += bytesRead / mStripeWidthPerCamera >> 2;
          }
          missigTriggersToSimulate--;
        } while (missigTriggersToSimulate >= 0);
        // The loop leaves minus one; resetting to zero clears the count for the next read.
        missigTriggersToSimulate = 0;
        // The total must be one stripe per pass, e.g. 1024 lines with two missing triggers gives
        // 3072; a file shorter than one stripe, or a failed read, ends here with an exception.
        if (linesRead != (mCameraStripeHeight_lines - mEncoderOffset) * (1 + missingTriggers))
        {
          throw new InvalidOperationException(String.Format("linesRead[{0}] != ((mCameraStripeHeight_lines[{1}] - mEncoderOffset[{2}])[{3}]*(1+mt[{4}]))[{5}]",
            linesRead, mCameraStripeHeight_lines, mEncoderOffset, mCameraStripeHeight_lines - mEncoderOffset, missingTriggers, (mCameraStripeHeight_lines - mEncoderOffset) * (1 + missingTriggers)));
        }
        return (ulong)linesRead;
      }
    }

    private static int _readLines = 44;

    /// <summary>
    /// Reads a fixed number of lines into the buffer, then skips data in the file.
    /// </summary>
    private void deprecated_ReadToBuffer()
    {
      deprecated_ReadLines(_readLines);
      deprecated_SkipLines(2);
    }

    private void deprecated_ReadLines(int aLines)
    {
      IntPtr ptr1 = mStripeBuffer.MemoryPtr;
      deprecated_ReadLinesFromFileToBuffer(ptr1, aLines);
    }

    private void deprecated_SkipLines(int aLines)
    {
      deprecated_SkipLinesFromFile(2);
    }


    private void deprecated_ReadLinesFromFileToBuffer(IntPtr addr, int aLines)
    {
      // Size uses the AOI width rather than the stripe width, at four bytes per pixel.
      var requestedBytesCount = (uint)(mStripeAOI.s32Width * aLines * 4);
      uint numberOfBytesRead;
      Kernel32.ReadFile(mSafeFileHandle, addr, requestedBytesCount, out numberOfBytesRead, IntPtr.Zero);
      // On a short read the remainder comes from the file start, as in ReadToBuffer.
      if (requestedBytesCount > numberOfBytesRead)
      {
        var remainingBytesCount = requestedBytesCount - numberOfBytesRead;
        addr += (int)numberOfBytesRead;
        long n;
        Kernel32.SetFilePointerEx(mSafeFileHandle, 0, out n, Kernel32.MoveMethod.Begin);
        Kernel32.ReadFile(mSafeFileHandle, addr, remainingBytesCount, out numberOfBytesRead, IntPtr.Zero);
      }
    }

    private void deprecated_SkipLinesFromFile(int aLines)
    {
      // Distance is aLines lines of AOI width at four bytes each, moved forward from the current
      // position.
      long lDistanceToMove = (uint)(mStripeAOI.s32Width * aLines * 4);
      long lNewPos;
      Kernel32.SetFilePointerEx(mSafeFileHandle, lDistanceToMove, out lNewPos, Kernel32.MoveMethod.Current);
      if (lDistanceToMove > lNewPos)
      {
        var numberOfBytesToJump = lDistanceToMove - lNewPos;
        long lDistanceToMove1 = numberOfBytesToJump;
        long lNewPos1;
        Kernel32.SetFilePointerEx(mSafeFileHandle, lDistanceToMove1, out lNewPos1, Kernel32.MoveMethod.Begin);
      }
    }

    /// <summary>
    /// Fills every 32-bit pixel with one value; Width times Height values are written, so the
    /// buffer must hold four bytes per pixel.
    /// </summary>
    private unsafe void CleanBuffer(uint aARGB32Value)
    {
      var ptr = mStripeBuffer.MemoryPtr;
      var buf = (uint*)ptr.ToPointer();
      for (var i = 0; i < mStripeBuffer.Width * mStripeBuffer.Height; i++)
      {
        buf[i] = aARGB32Value;
      }
    }
  }
}
