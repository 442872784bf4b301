/*
 * Forwards each camera operation to the real SDK object mEye when it exists, otherwise to the
 * simulation mEyeSim, and most members throw InvalidOperationException when neither exists.
 * Features the simulation lacks (parameter files, color, gain, gamma, trigger timing, pixel clock,
 * I2C, flash and exposure) return 0 there without doing anything, so callers see success.
 * Structured settings are marshaled into unmanaged memory or pinned arrays, passed to the SDK's
 * command functions, and freed or unpinned afterwards. Image memory follows a fixed order:
 * InitializeImageMemory fills ImageBuffers and queues the buffers, UnlockAllImageBuffers releases
 * them, and FreeImageMem() returns them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TubeInterop;
using TubeLog;
using TubeResources;

namespace TubeHardware
{
    public partial class nqEye
    {
        #region Hardware functions - forwarded to the camera or emulated
		/// <summary>
		/// Empties the SDK's buffer sequence; InitializeImageMemory calls it before adding fresh
		/// buffers.
		/// </summary>
		public int ClearSequence()
		{
            if (mEye != null)
			{
				return mEye.ClearSequence();
			}
			if (mEyeSim != null)
			{
				return mEyeSim.ClearSequence();
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int AllocImageMem(int width, int height, int bits, ref IntPtr ppcImg, ref int pid)
		{
            // InitializeImageMemory passes each buffer's pMemory here by ref and then reads a
            // 64-bit address from where pMemory points; pid receives the buffer ID.
            if (mEye != null)
			{
				return mEye.AllocImageMem(width, height, bits, ref ppcImg, ref pid);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.AllocImageMem(width, height, bits, ref ppcImg, ref pid);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int FreeImageMem(IntPtr pImgMem, int id)
		{
            // For the real camera, pImgMem must be an AllocCoTaskMem cell holding the image
            // address, as InitializeImageMemory creates it. The address is read out and freed
            // through the SDK, and then the cell itself is released whatever the SDK returned, so
            // pImgMem must not be used again. The simulation receives pImgMem unchanged, and no
            // cell is released here.
            if (mEye != null)
			{
				IntPtr ptr;
				unsafe
				{
					ulong* ptr2 = (ulong*)pImgMem.ToPointer();
					ptr = new IntPtr((long)(*ptr2));
				}
				int result = mEye.FreeImageMem(ptr, id);
				Marshal.FreeCoTaskMem(pImgMem);
				return result;
			}
			if (mEyeSim != null)
			{
				return mEyeSim.FreeImageMem(pImgMem, id);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public void FreeImageMem()
		{
			// Needs InitializeImageMemory first, otherwise ImageBuffers is null. The first
			// non-zero code throws, so later buffers are not freed by this call.
			for (int i = 0; i < this.ImageBuffers.Length; i++)
			{
				CheckUEyeReturnCode(this.FreeImageMem(this.ImageBuffers[i].pMemory, this.ImageBuffers[i].MemID));
			}
		}
        //--
		public int SetImageMem(IntPtr pImgMem, int id)
		{
            // Passes pImgMem straight through, without the cell lookup that FreeImageMem does.
            if (mEye != null)
			{
				return mEye.SetImageMem(pImgMem, id);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.SetImageMem(pImgMem, id);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int AddToSequence(IntPtr pMem, int nId)
		{
            // InitializeImageMemory calls this with the address read from a buffer's cell, not
            // with the cell pointer itself.
            if (mEye != null)
			{
				return mEye.AddToSequence(pMem, nId);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.AddToSequence(pMem, nId);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int AOI(uint nMode, IntPtr pParam, uint SizeOfParam)
		{
            // SetAoi sends command 1u through here with a marshaled IS_RECT; the simulation
            // receives the same arguments.
            if (mEye != null)
			{
				return mEye.AOI(nMode, pParam, SizeOfParam);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.AOI(nMode, pParam, SizeOfParam);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int Exposure(uint nMode, IntPtr pParam, uint SizeOfParam)
		{
            // The simulation has no exposure control and returns 0, so set_Exposure and
            // get_Exposure succeed there without effect.
            int result = 0;
			if (mEye != null)
			{
				result = mEye.Exposure(nMode, pParam, SizeOfParam);
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
			return result;
		}
        //--
		protected void InitCamera()
		{
			// Both factory methods call this once; the backend is chosen by which field the
			// constructor set.
			if (mEye != null)
			{
				this.InitRealCamera();
			}
			else
			{
				if (mEyeSim == null)
				{
					throw new System.InvalidOperationException("nqEye.InitCamera: mEye == null && mEyeSim == null");
				}
				this.InitSimulatedCamera();
			}
		}
        //--
		protected void InitRealCamera()
		{
			if (mEye != null)
			{
				// IS_USE_DEVICE_ID is ORed into the device ID so the SDK receives the value
				// flagged as a device ID.
				int cameraHandle = this._deviceID | uEye.IS_USE_DEVICE_ID;
				TubeLog.nqLog.LogInfo("nqEye.InitCamera: Initializing the real camera with device ID {0}. Remember: The device ID is not the camera ID used by TubeScan.", new object[]
				{
					this._deviceID
				});
                int handle;
                // If InitCamera2 fails, the camera is renumerated with the handle it returned and
                // initialization is retried once with InitCamera. A failure in either retry step
                // throws CameraInitializationException carrying the SDK code; success on the first
                // attempt skips the retry.
                int returnCode = mEye.InitCamera2(cameraHandle, 0, out handle);
                if (returnCode != 0)
                {
                    TubeLog.nqLog.LogWarning("Can't initialize (InitCamera2) camera with handle number {0:X} and retured handle number {1}.", cameraHandle, handle);
                    TubeLog.nqLog.LogInfo("Try to renumerate camera with returned handle number {0}.", handle);
                    returnCode = mEye.Renumerate(handle, 1);
                    if (returnCode != 0)
                    {
                        throw new CameraInitializationException(returnCode, string.Format("Renumerating camera with handle number {0:X} failed with return code {1}.", cameraHandle, returnCode));
                    }
                    TubeLog.nqLog.LogInfo("Camera with returned handle number {0} is successfully renumerated!", handle);
                    TubeLog.nqLog.LogInfo("Try to initialize camera with handle number {0:X} and returned handle number {1} after renumerate.", cameraHandle, handle);
                    returnCode = mEye.InitCamera(cameraHandle, 0);
                    if (returnCode != 0)
                    {
                        throw new CameraInitializationException(returnCode, string.Format("Initialization of camera with handle number {0:X} failed after renumerating with return code {1}.", cameraHandle, returnCode));
                    }
                    TubeLog.nqLog.LogInfo("Camera with handle number {0:X} is successfully initialized after renumerate.", cameraHandle);
                }
				TubeLog.nqLog.LogInfo("nqEye.InitCamera: Initializing the real camera with device ID {0} successed. Remember: The device ID is not the camera ID used by TubeScan.", new object[]
				{
					this._deviceID
				});
                // A failure here only logs a warning and initialization still counts as
                // successful; SetShutterMode repeats this step after each shutter change.
                returnCode = SetE2VSensorStartOverflowCompensation(true);
                if (returnCode != 0)
                {
                    TubeLog.nqLog.LogWarning("Camera with handle number {0:X} can activate sensor overflow compensation. Return code is {1}.", cameraHandle, returnCode);
                }
			}
			else
			{
				throw new InvalidOperationException("InitRealCamera: mEye=null");
			}
		}
        //--
		protected void InitSimulatedCamera()
		{
			if (mEyeSim != null)
			{
				TubeLog.nqLog.LogInfo("nqEye.InitCamera: Initializing the simulation camera with device ID {0}. Remember: The device ID is not the camera ID used by TubeScan.", new object[]
				{
					this._deviceID
				});
				// A non-zero result throws CameraOperationException with the not-initialized
				// message.
				CheckUEyeReturnCode(mEyeSim.InitCamera(), ErrorMessages.CAMERA_NOT_INITIALIZED);
				TubeLog.nqLog.LogInfo("nqEye.InitCamera: Initializing the simulation camera with device ID {0} successed. Remember: The device ID is not the camera ID used by TubeScan.", new object[]
				{
					this._deviceID
				});
			}
			else
			{
				throw new InvalidOperationException("InitSimulatedCamera: mEyeSim=null");
			}
		}
        //--
		public int ExitCamera()
		{
            // The backend's code is returned without checking.
            if (mEye != null)
			{
				return mEye.ExitCamera();
			}
			if (mEyeSim != null)
			{
				return mEyeSim.ExitCamera();
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public bool IsOpen()
		{
            if (mEye != null)
			{
				return mEye.IsOpen();
			}
			if (mEyeSim != null)
			{
				return mEyeSim.IsOpen();
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int ForceTrigger()
		{
			if (mEye != null)
			{
				return mEye.ForceTrigger();
			}
			if (mEyeSim != null)
			{
				return mEyeSim.ForceTrigger();
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int CaptureVideo(int wait)
		{
            if (mEye != null)
			{
				return mEye.CaptureVideo(wait);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.CaptureVideo(wait);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int LoadParameters(byte[] pFilename)
		{
            // LoadParameters and SaveParameters do nothing and return 0 in simulation, so
            // LoadIniFile needs no separate branch for them.
            int result = 0;
			if (mEye != null)
			{
				result = mEye.LoadParameters(pFilename);
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return result;
		}
        //--
		public int SaveParameters(byte[] pFilename)
		{
            int result = 0;
			if (mEye != null)
			{
				result = mEye.SaveParameters(pFilename);
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return result;
		}
        //--
		public int SetEdgeEnhancementValue(uint value)
		{
            // In simulation this does nothing and returns 0.
            if (mEye != null)
			{
				int result = 0;
				if (mEye != null)
				{
					// The initial 4u in the array is overwritten by value at once; the array only
					// provides a pinnable uint.
					uint[] valueArray = new uint[]
					{
						4u
					};
					valueArray[0] = value;
					unsafe
					{
						// fixed pins the element, so the address passed with command 4u and size 4
						// bytes stays valid for the duration of the call.
						fixed (uint* pValue = &valueArray[0])
						{
							IntPtr intPtr = new IntPtr((void*)pValue);
							result = mEye.EdgeEnhancement(4u, intPtr, 4u);
						}
					}
				}
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int ExitImageQueue()
		{
            if (mEye != null)
			{
				return mEye.ExitImageQueue();
			}
			if (mEyeSim != null)
			{
				return mEyeSim.ExitImageQueue();
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int StopLiveVideo(int mode)
		{
            if (mEye != null)
			{
				return mEye.StopLiveVideo(mode);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.StopLiveVideo(mode);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int FreezeVideo(int wait)
		{
            if (mEye != null)
			{
				return mEye.FreezeVideo(wait);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.FreezeVideo(wait);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int InitImageQueue(int mode)
		{
            if (mEye != null)
			{
				return mEye.InitImageQueue(mode);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.InitImageQueue(mode);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int IO(uint nCommand, IntPtr pParam, uint SizeOfParam)
		{
            // set_Flash and get_Flash go through here. In simulation it returns 0 and leaves the
            // parameter memory untouched, so get_Flash reads back zeros.
            int result = 0;
			if (mEye != null)
			{
				result = mEye.IO(nCommand, pParam, SizeOfParam);
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
			return result;
		}
        //--
		public int SetColorMode(int ColorMode)
		{
            int result = 0;
			if (mEye != null)
			{
				result = mEye.SetColorMode(ColorMode);
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return result;
		}
        //--
		public int GetColorMode()
		{
            // The color mode is read through SetColorMode with the IS_GET_COLOR_MODE query value;
            // a simulated camera reports 0.
            if (mEye != null)
			{
				return mEye.SetColorMode(uEye.IS_GET_COLOR_MODE);
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int SetColorConverter(int ColorMode, int ConvertMode)
		{
            if (mEye != null)
			{
				return mEye.SetColorConverter(ColorMode, ConvertMode);
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int GetColorConverter(int ColorMode, ref int pCurrentConvertMode, ref int pDefaultConvertMode, ref int pSupportedConvertModes)
		{
            // In simulation this returns 0 without touching the ref arguments.
            if (mEye != null)
			{
				return mEye.GetColorConverter(ColorMode, ref pCurrentConvertMode, ref pDefaultConvertMode, ref pSupportedConvertModes);
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public nqEye.nqEyeColorConverter GetCurrentColorConverter()
		{
			// Asks the SDK for the converter of the current color mode and maps its value. 0, 1,
			// 2, 4, 8, 32 and 64 go to the matching conversion members (8 gives
			// IS_CONV_MODE_HARDWARE_3X3), any other value to IS_UNKNOWN, and a non-zero SDK return
			// to IS_RETURN_ERROR. A simulated camera gets IS_NOT_PORTABLE.
			if (mEye != null)
			{
				int colorMode = this.GetColorMode();
				int currentConvertMode = 0;
				int defaultConvertMode = 0;
				int supportedConvertModes = 0;
				if (mEye.GetColorConverter(colorMode, ref currentConvertMode, ref defaultConvertMode, ref supportedConvertModes) != 0)
				{
					return nqEye.nqEyeColorConverter.IS_RETURN_ERROR;
				}
				switch (currentConvertMode)
				{
				case 0:
					return nqEye.nqEyeColorConverter.IS_CONV_MODE_NONE;
				case 1:
					return nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE;
				case 2:
					return nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3;
				case 4:
					return nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_5X5;
				case 8:
					return nqEye.nqEyeColorConverter.IS_CONV_MODE_HARDWARE_3X3;
				case 32:
					return nqEye.nqEyeColorConverter.IS_CONV_MODE_OPENCL_3X3;
				case 64:
					return nqEye.nqEyeColorConverter.IS_CONV_MODE_OPENCL_5X5;
				default:
					return nqEye.nqEyeColorConverter.IS_UNKNOWN;
				}
			}
			else
			{
				if (mEyeSim != null)
				{
					return nqEye.nqEyeColorConverter.IS_NOT_PORTABLE;
				}
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
		}
        //--
		public int GetEyeConvMode(nqEye.nqEyeColorConverter mode)
		{
			this.GetColorMode();
            int result = 0;
			// Inverse of the mapping in GetCurrentColorConverter, e.g. IS_CONV_MODE_OPENCL_5X5
			// gives 64. The status members and IS_CONV_MODE_JPEG fall through to 0, the same value
			// as IS_CONV_MODE_NONE.
			switch (mode)
			{
			case nqEye.nqEyeColorConverter.IS_CONV_MODE_NONE:
				result = 0;
				break;
			case nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE:
				result = 1;
				break;
			case nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3:
				result = 2;
				break;
			case nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_5X5:
				result = 4;
				break;
			case nqEye.nqEyeColorConverter.IS_CONV_MODE_HARDWARE_3X3:
				result = 8;
				break;
			case nqEye.nqEyeColorConverter.IS_CONV_MODE_OPENCL_3X3:
				result = 32;
				break;
			case nqEye.nqEyeColorConverter.IS_CONV_MODE_OPENCL_5X5:
				result = 64;
				break;
			}
			return result;
		}
        //--
		public int SetCurrentColorConverter(nqEye.nqEyeColorConverter mode)
		{
            // The converter is applied to whatever color mode is set at the time of the call. In
            // simulation nothing happens and 0 is returned.
            if (mEye != null)
			{
				int colorMode = this.GetColorMode();
				int eyeConvMode = this.GetEyeConvMode(mode);
				return mEye.SetColorConverter(colorMode, eyeConvMode);
			}
			if (mEyeSim != null)
			{
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int SetTriggerDelay(int us)
		{
            // SetTriggerDelay and SetTriggerTimeout do nothing and return 0 in simulation.
            if (mEye != null)
			{
				return mEye.SetTriggerDelay(us);
			}
			if (mEyeSim != null)
			{
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int SetTriggerTimeout(uint timeoutIn10MS)
		{
            if (mEye != null)
			{
				return mEye.SetTriggerTimeout(timeoutIn10MS);
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int SetExternalTrigger(int nTriggerMode)
		{
			// Unlike most members this never throws: it returns -1 when neither backend exists and
			// 0 in simulation.
			int result = -1;
			if (mEye != null)
			{
				result = mEye.SetExternalTrigger(nTriggerMode);
			}
			else if (mEyeSim != null)
			{
				result = 0;
			}
			return result;
		}
        //--
		public int SetShutterMode(uint nShutterMode)
		{
            // Returns -1 without throwing when neither backend exists.
            int result = -1;
			if (mEye != null)
			{
				uint[] cFValue = new uint[]
				{
					nShutterMode
				};
				unsafe
				{
					fixed (uint* pCFValue = &cFValue[0])
					{
						// The mode is copied into a pinned one-element array so DeviceFeature gets
						// its address; the size passed is Marshal.SizeOf of a uint, 4 bytes.
						result = mEye.DeviceFeature((uint)uEye.IS_DEVICE_FEATURE_CMD.IS_DEVICE_FEATURE_CMD_SET_SHUTTER_MODE, new IntPtr((void*)pCFValue), (uint)Marshal.SizeOf(cFValue[0]));
					}
				}
			}
			else if (mEyeSim != null)
			{
				result = mEyeSim.SetShutterMode(nShutterMode);
			}
			//--
			int returnCode = SetE2VSensorStartOverflowCompensation(true);
			if (returnCode != 0)
			{
				TubeLog.nqLog.LogWarning("Camera with handle number {0:X} can activate sensor overflow compensation. Return code is {1}.", this.Handle, returnCode);
			}
			return result;
		}
        //--
		public unsafe int SetE2VSensorStartOverflowCompensation(bool isCompensation)
		{
            // Returns -1 when neither backend exists; the real camera receives the flag as a uint
            // 1 or 0 through feature command 96.
            int result = -1;
            if (mEye != null)
			{
				// The SDK lacks an alias for the E2V sensor overflow correction feature command; uEye472 provides it.
				uint[] cFValue = new uint[]
				{
                    isCompensation ? (uint)1 : 0
				};
				fixed (uint* pCFValue = &cFValue[0])
				{
					result = mEye.DeviceFeature((uint)uEye472.IS_DEVICE_FEATURE_CMD_96, new IntPtr((void*)pCFValue), (uint)Marshal.SizeOf(cFValue[0]));
				}
			}
			else if (mEyeSim != null)
			{
				result = mEyeSim.SetE2VSensorCompensation(isCompensation);
			}
            return result;
		}
        //--
		public unsafe int GetShutterMode(out uint nShutterMode)
		{
			// nShutterMode stays 0 when neither backend exists or when the SDK leaves the pinned
			// element untouched; the element is copied out after the fixed block ends.
			int result = -1;
			nShutterMode = 0u;
			if (mEye != null)
			{
				uint[] shutterModeArray = new uint[1];
				fixed (uint* pShutterMode = &shutterModeArray[0])
				{
					result = mEye.DeviceFeature((uint)uEye.IS_DEVICE_FEATURE_CMD.IS_DEVICE_FEATURE_CMD_GET_SHUTTER_MODE, new IntPtr((void*)pShutterMode), (uint)Marshal.SizeOf(shutterModeArray[0]));
				}
				nShutterMode = shutterModeArray[0];
			}
			else if (mEyeSim != null)
			{
				result = mEyeSim.GetShutterMode(out nShutterMode);
			}
			return result;
		}
        //--
		public int SetRopEffect(int effect, int param, int reserved)
		{
            // The mirror setters go through here; in simulation they are ignored and 0 is
            // returned.
            int result = 0;
			if (mEye != null)
			{
				result = mEye.SetRopEffect(effect, param, reserved);
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return result;
		}
        //--
		public int SetSaturation(int ChromU, int ChromV)
		{
            if (mEye != null)
			{
				return mEye.SetSaturation(ChromU, ChromV);
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int UnlockSeqBuf(int nNum, IntPtr pcMem)
		{
            // UnlockAllImageBuffers calls this with nNum -1 and the address read from each
            // buffer's cell.
            if (mEye != null)
			{
				return mEye.UnlockSeqBuf(nNum, pcMem);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.UnlockSeqBuf(nNum, pcMem);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int WaitForNextImage(uint timeout, ref IntPtr ppcImg, ref int pid)
		{
            if (mEye != null)
			{
				return mEye.WaitForNextImage(timeout, ref ppcImg, ref pid);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.WaitForNextImage(timeout, ref ppcImg, ref pid);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int GetImageInfo(int nImageBufferID, ref uEye.UEYEIMAGEINFO pImageInfo, int nImageInfoSize)
		{
            if (mEye != null)
			{
				return mEye.GetImageInfo(nImageBufferID, ref pImageInfo, nImageInfoSize);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.GetImageInfo(nImageBufferID, ref pImageInfo, nImageInfoSize);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int SetEncoderOffset(int encoderOffset)
		{
            // Only the simulation uses an encoder offset. The real camera returns 0 without
            // acting, while the simulated path returns the assigned value itself, so any non-zero
            // offset comes back as a non-zero result.
            int result = 0;
			if (mEye != null)
			{
				// nothing to do
			}
			else
			{
				if (mEyeSim != null)
				{
					return this.mEyeSim.EncoderOffset = encoderOffset;
				}
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
			return result;
		}
        //--
		public void SetIllumination(uint exposureTime_us, uint flashDuration_us, int flashDelay_us)
		{
			if (mEye != null)
			{
				// Exposure is sent first, scaled by 1/1000 (e.g. 250 becomes 0.25), and then the
				// flash delay and duration. The first non-zero code throws with "set_Exposure" or
				// "set_Flash" as the message, so a failed exposure skips the flash.
				CheckUEyeReturnCode(set_Exposure((double)exposureTime_us / 1000.0), "set_Exposure");
				CheckUEyeReturnCode(set_Flash(flashDelay_us, flashDuration_us), "set_Flash");
			}
			else if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
		}
        //--
		public int CaptureStatus(uint nCommand, IntPtr pParam, uint SizeOfParam)
		{
            int result = 0;
			if (mEye != null)
			{
				result = mEye.CaptureStatus(nCommand, pParam, SizeOfParam);
				return result;
			}
			// Unlike the other forwards, any camera without mEye, simulated or not, gets
			// NotSupportedException here.
			throw new NotSupportedException("nqEye.CaptureStatus: only supported by the real camera.");
		}
        //--
		public int GetCameraInfo(ref uEye.CAMINFO pCameraInfo)
		{
            if (mEye != null)
			{
				return mEye.GetCameraInfo(ref pCameraInfo);
			}
			if (mEyeSim != null)
			{
				return mEyeSim.GetCameraInfo(ref pCameraInfo);
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int GetSensorInfo()
		{
			// Queries once per instance and caches the result in sensorInfo. hasSensorInfo is set
			// whatever the returned code, so every later call returns 0 without a new query. The
			// simulation answers for the CameraMode current at the first call, and a later mode
			// change does not refresh the cache.
			if (!this.hasSensorInfo)
			{
				this.sensorInfo = default(uEye.SENSORINFO);
				if (mEye != null)
				{
					int returnCode = mEye.GetSensorInfo(ref this.sensorInfo);
					this.hasSensorInfo = true;
					return returnCode;
				}
				if (mEyeSim != null)
				{
					int returnCode = mEyeSim.GetSensorInfo(CameraMode, ref this.sensorInfo);
					this.hasSensorInfo = true;
					return returnCode;
				}
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int SetHardwareGain(int masterGainFactor, int redGainFactor = -1, int greenGainFactor = -1, int blueGainFactor = -1)
		{
            int result = 0;
			if (mEye != null)
			{
				// Colour factors left at -1 are passed on to the SDK as they are; SetHardwareGain,
				// SetGainBoost and SetGamma do nothing and return 0 in simulation.
				result = mEye.SetHardwareGain(masterGainFactor, redGainFactor, greenGainFactor, blueGainFactor);
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return result;
		}
        //--
		public int SetGainBoost(bool enableGainBoost)
		{
            if (mEye != null)
			{
				return mEye.SetGainBoost(enableGainBoost ? 1 : 0);
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int SetGamma(int gamma)
		{
			if (this.mEye != null)
			{
				return this.mEye.SetGamma(gamma);
			}
			if (this.mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int PixelClock(uint nCommand, IntPtr pParam, uint SizeOfParam)
		{
            int result = 0;
			if (mEye != null)
			{
				// SetPixelClock and GetPixelClock call mEye.PixelClock directly rather than going
				// through here.
				result = mEye.PixelClock(nCommand, pParam, SizeOfParam);
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return result;
		}
        //--
		public int SetPixelClock(uint aPixelClock)
		{
			if (mEye != null)
			{
				// The shared pixelClock array is pinned so the SDK gets a stable address. The
				// value is stored in the pinned element, its address is passed with command 6u and
				// size 4, and the pin is released before returning.
				GCHandle gCHandle = GCHandle.Alloc(this.pixelClock, GCHandleType.Pinned);
                this.pixelClock[0] = aPixelClock;
				int result = mEye.PixelClock(6u, gCHandle.AddrOfPinnedObject(), 4u);
				gCHandle.Free();
				return result;
			}
			if (mEyeSim != null)
			{
				// nothing to do
			}
			else
			{
				throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
			}
            return 0;
		}
        //--
		public int GetPixelClock(out uint aPixelClock)
		{
			if (mEye != null)
			{
				GCHandle gCHandle = GCHandle.Alloc(this.pixelClock, GCHandleType.Pinned);
				// Command 5u fills the pinned element, which is copied out before the pin is
				// released. The simulation reports a clock of 0, which can never exceed a uint
				// maximum, so LoadIniFile's cap is never applied there.
				int result = mEye.PixelClock(5u, gCHandle.AddrOfPinnedObject(), 4u);
				aPixelClock = this.pixelClock[0];
				gCHandle.Free();
				return result;
			}
			if (mEyeSim != null)
			{
				aPixelClock = 0u;
				return 0;
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int ReadI2C(int s32DeviceAddr, int s32RegisterAddr, ref byte[] pData)
		{
            //--
			if (this.SuppressI2CReadCommunication == true)
			{
				// optimization hack for preview live settings
				return 0;
			}
            int result = 0;
			if (mEye != null)
			{
				// Each real read result is recorded in I2CErrors.Read; the simulation returns 0
				// and leaves pData as passed.
				result = mEye.ReadI2C(s32DeviceAddr, s32RegisterAddr, ref pData);
				this.I2CErrors.Read.ParseReturnCode(result);
			}
			else
			{
				if (mEyeSim != null)
				{
					// nothing to do
				}
				else
				{
					throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
				}
			}
            return result;
		}
        //--
		public int WriteI2C(int s32DeviceAddr, int s32RegisterAddr, bool bEnablePolling, byte[] pData, int s32Length = 0)
		{
            //--
			if (this.SuppressI2CWriteCommunication == true)
			{
				// optimization hack for preview live settings
				return 0;
			}
			if (mEye != null)
			{
				// An s32Length of 0 means the whole pData array.
				if (s32Length == 0)
				{
					s32Length = pData.Length;
				}
				if (!bEnablePolling)
				{
					// Without polling, bit 23 (8388608) is ORed into the device address before the
					// write.
					s32DeviceAddr |= 8388608;
				}
				int result = mEye.WriteI2C(s32DeviceAddr, s32RegisterAddr, pData, s32Length);
				// Each real write result is recorded in I2CErrors.Write; the simulation returns 0
				// without sending anything.
				this.I2CErrors.Write.ParseReturnCode(result);
				return result;
			}
			if (mEyeSim != null)
			{
				return 0;
			}
			throw new InvalidOperationException("nqEye: neither a real nor a simulated camera is available.");
		}
        //--
		public int set_stripeAOI(bool aLeftRightMirror, bool aUpDownMirror, int aSensorHeight, int aStripeWidth, int aRequestedStripeHeight, int aStripeOffset)
		{
            int modifiedStripeStartX, modifiedStripeHeight, desiredStripeStartY, modifiedStripeStartY;
			// Uses this instance's shift settings to compute an even-aligned start and height,
			// then sets the area with the requested width. For example, the mirrored 404/204 trace
			// in ComputeStripeStartAndStripeHeight gives SetAoi(x, 404, width, 204).
			ComputeStripeStartAndStripeHeight(aLeftRightMirror, cameraHShift, aUpDownMirror, cameraVShift, cameraHiddenCameraAoiExtensionBottom, aSensorHeight, aRequestedStripeHeight, aStripeOffset, out modifiedStripeStartX, out desiredStripeStartY, out modifiedStripeStartY, out modifiedStripeHeight);
			return SetAoi(modifiedStripeStartX, modifiedStripeStartY, aStripeWidth, modifiedStripeHeight);
		}
        //--
		public int SetAoi(int x, int y, int width, int height)
		{
			uEye.IS_RECT rect = default(uEye.IS_RECT);
			rect.s32X = x;
			rect.s32Y = y;
			rect.s32Width = width;
			rect.s32Height = height;
			int rectSize = Marshal.SizeOf(rect);
			IntPtr intPtr = Marshal.AllocHGlobal(rectSize);
			Marshal.StructureToPtr(rect, intPtr, true);
			// IS_RECT is marshaled into HGlobal memory, sent with AOI command 1u and freed once
			// the call returns.
			int result = AOI(1u, intPtr, (uint)rectSize);
			Marshal.FreeHGlobal(intPtr);
			return result;
		}
        //--
		protected int set_Flash(int FlashDelay, uint FlashDuration)
		{
			int currentFlashDelay;
			uint currentFlashDuration;
			this.get_Flash(out currentFlashDelay, out currentFlashDuration);
			// Delay and duration are marshaled into unmanaged memory and sent with IO command 18u;
			// the buffer is freed after the call.
			uEye.IO_FLASH_PARAMS structure = default(uEye.IO_FLASH_PARAMS);
			structure.u32Duration = FlashDuration;
			structure.s32Delay = FlashDelay;
			IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(structure));
			Marshal.StructureToPtr(structure, intPtr, true);
			int result = this.IO(18u, intPtr, (uint)Marshal.SizeOf(structure));
			Marshal.FreeHGlobal(intPtr);
			return result;
		}
        //--
		protected int get_Flash(out int FlashDelay, out uint FlashDuration)
		{
			// A zeroed IO_FLASH_PARAMS is copied out, filled by IO command 17u and read back; in
			// simulation IO does nothing, so both outputs are 0.
			uEye.IO_FLASH_PARAMS flashParams = default(uEye.IO_FLASH_PARAMS);
			flashParams.u32Duration = 0u;
			flashParams.s32Delay = 0;
			IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(flashParams));
			Marshal.StructureToPtr(flashParams, intPtr, false);
			int result = this.IO(17u, intPtr, (uint)Marshal.SizeOf(flashParams));
			flashParams = (uEye.IO_FLASH_PARAMS)Marshal.PtrToStructure(intPtr, typeof(uEye.IO_FLASH_PARAMS));
			FlashDuration = flashParams.u32Duration;
			FlashDelay = flashParams.s32Delay;
			Marshal.FreeHGlobal(intPtr);
			return result;
		}
        //--
		protected int set_Exposure(double val)
		{
            // The value is marshaled as one double of 8 bytes and sent with Exposure command 12u;
            // in simulation Exposure returns 0 and the value goes nowhere.
            nqEye.Exposure_Struc exposure_Struc = new nqEye.Exposure_Struc();
            exposure_Struc.Exposure_value = val;
			IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(exposure_Struc));
			Marshal.StructureToPtr(exposure_Struc, intPtr, true);
			int result = this.Exposure(12u, intPtr, 8u);
			Marshal.FreeHGlobal(intPtr);
			return result;
		}
        //--
		protected int get_Exposure(out double val)
		{
            nqEye.Exposure_Struc exposure_Struc = new nqEye.Exposure_Struc();
			exposure_Struc.Exposure_value = 0.0;
			IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(exposure_Struc));
			Marshal.StructureToPtr(exposure_Struc, intPtr, false);
			// Command 7u fills the double. PtrToStructure writes it into the existing instance,
			// which works because Exposure_Struc is a class; in simulation val stays 0.0.
			int result = this.Exposure(7u, intPtr, 8u);
			Marshal.PtrToStructure(intPtr, exposure_Struc);
			val = exposure_Struc.Exposure_value;
			Marshal.FreeHGlobal(intPtr);
			return result;
		}
        //--
		public unsafe void InitializeImageMemory(int numberOfBuffers, int imageWidth, int imageHeight)
		{
			// Replaces ImageBuffers with numberOfBuffers new entries. For each entry an 8-byte
			// AllocCoTaskMem cell is created and pre-filled with a fixed 64-bit marker.
			this.ImageBuffers = new nqEye.UEYEIMAGE[numberOfBuffers];
			for (int i = 0; i < this.ImageBuffers.Length; i++)
			{
				this.ImageBuffers[i].pMemory = Marshal.AllocCoTaskMem(8);
				ulong* ptr = (ulong*)((void*)this.ImageBuffers[i].pMemory);
				*ptr = 12302652059516914909uL;
			}
			// The SDK sequence is emptied before any buffer is added, so only the buffers from
			// this call end up queued.
			CheckUEyeReturnCode(this.ClearSequence());
			for (int j = 0; j < this.ImageBuffers.Length; j++)
			{
				// Each image is allocated at 32 bits per pixel. The 64-bit value then found at
				// pMemory is queued as the image address together with its ID, and a failure
				// throws at that buffer, leaving the earlier ones allocated and queued.
				CheckUEyeReturnCode(this.AllocImageMem(imageWidth, imageHeight, 32, ref this.ImageBuffers[j].pMemory, ref this.ImageBuffers[j].MemID));
				IntPtr intPtr;
				long* ptr2 = (long*)((void*)this.ImageBuffers[j].pMemory);
				intPtr = new IntPtr(*ptr2);
				CheckUEyeReturnCode(this.AddToSequence(intPtr, this.ImageBuffers[j].MemID));
			}
		}
        //--
		public int set_UpDownMirror(bool activate)
		{
			// Mirroring is a ROP effect set with value 1 or 0; set_LeftRightMirror works the same
			// way with the other effect.
			return this.SetRopEffect(uEye.IS_SET_ROP_MIRROR_UPDOWN, activate ? 1 : 0, 0);
		}
        //--
		public int set_LeftRightMirror(bool activate)
		{
			return this.SetRopEffect(uEye.IS_SET_ROP_MIRROR_LEFTRIGHT, activate ? 1 : 0, 0);
		}
        //--
		public int UnlockAllImageBuffers()
		{
			int unlockedCount = 0;
			for (int i = 0; i < this.ImageBuffers.Length; i++)
			{
				// Reads each buffer's address from its cell with ReadInt64 and counts every unlock
				// whose result is not -1; the count is returned. Needs InitializeImageMemory
				// first.
				if (this.UnlockSeqBuf(-1, new IntPtr(Marshal.ReadInt64(this.ImageBuffers[i].pMemory))) != -1)
				{
					unlockedCount++;
				}
			}
			return unlockedCount;
		}
        #endregion
    }
}
