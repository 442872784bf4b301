using System;

namespace TubeHardware
{
    /// <summary>
    /// A camera operation went wrong.
    /// </summary>
    public class CameraOperationException : Exception
    {
        public CameraOperationException(string message) : base(message)
        {
        }

        public CameraOperationException(int aErrorCode, string message) : base(string.Format("{0} (camera return code {1})", message, aErrorCode))
        {
        }
    }

    /// <summary>
    /// A camera operation went wrong while initializing a camera; the camera cannot be used.
    /// </summary>
    public class CameraInitializationException : CameraOperationException
    {
        public CameraInitializationException(int aErrorCode, string message) : base(aErrorCode, message)
        {
        }
    }
}
