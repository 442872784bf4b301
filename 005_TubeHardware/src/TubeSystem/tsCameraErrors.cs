namespace TubeSystem
{
    /// <summary>
    /// Error counters of the stripe cameras and of the traversing camera, counted by the camera threads.
    /// </summary>
    public class tsCameraErrors
    {
        public class CaptureStatusErrors
        {
            public int Total;
            public int NONE_Errors;
            public int IS_CAP_STATUS_API_NO_DEST_MEM_Errors;
            public int IS_CAP_STATUS_API_IMAGE_LOCKED_Errors;
            public int IS_CAP_STATUS_DRV_OUT_OF_BUFFERS_Errors;
            public int IS_CAP_STATUS_DRV_DEVICE_NOT_READY_Errors;
            public int IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors;
            public int IS_CAP_STATUS_DEV_TIMEOUT_Errors;
            public int IS_CAP_STATUS_ETH_BUFFER_OVERRUN_Errors;
            public int IS_CAP_STATUS_ETH_MISSED_IMAGES_Errors;
        }

        public class CameraErrors
        {
            public int IS_TIMED_OUT_Errors;
            public int IS_NO_SUCCESS_Errors;
            public int IS_IO_REQUEST_FAILED_Errors;
            public int IS_CANT_COMMUNICATE_WITH_DRIVER_Errors;
            public int IS_INVALID_PARAMETER_Errors;
            public int IS_INVALID_MEMORY_POINTER_Errors;
            public int UNKNOWN_Errors;
            public int TIMING_Errors;
            public readonly CaptureStatusErrors IS_CAP_STATUS_Errors = new CaptureStatusErrors();

            /// <summary>
            /// All errors besides the three capture status errors shown on their own (USB transfer failed, device timeout, no destination memory).
            /// Time-outs are no errors: a camera times out whenever the machine stands still.
            /// </summary>
            public int OtherErrors
            {
                get
                {
                    CaptureStatusErrors c = IS_CAP_STATUS_Errors;
                    return IS_NO_SUCCESS_Errors + IS_IO_REQUEST_FAILED_Errors + IS_CANT_COMMUNICATE_WITH_DRIVER_Errors + IS_INVALID_PARAMETER_Errors + IS_INVALID_MEMORY_POINTER_Errors + UNKNOWN_Errors + TIMING_Errors
                        + c.NONE_Errors + c.IS_CAP_STATUS_API_IMAGE_LOCKED_Errors + c.IS_CAP_STATUS_DRV_OUT_OF_BUFFERS_Errors + c.IS_CAP_STATUS_DRV_DEVICE_NOT_READY_Errors + c.IS_CAP_STATUS_ETH_BUFFER_OVERRUN_Errors + c.IS_CAP_STATUS_ETH_MISSED_IMAGES_Errors;
                }
            }

            public bool ErrorOccured
            {
                get { return OtherErrors + IS_CAP_STATUS_Errors.IS_CAP_STATUS_USB_TRANSFER_FAILED_Errors + IS_CAP_STATUS_Errors.IS_CAP_STATUS_DEV_TIMEOUT_Errors + IS_CAP_STATUS_Errors.IS_CAP_STATUS_API_NO_DEST_MEM_Errors > 0; }
            }
        }

        public readonly CameraErrors StripeCameras = new CameraErrors();
        public readonly CameraErrors TraversingCamera = new CameraErrors();
    }
}
