/*
 * Raises PhotoComplete with empty arguments whenever a camera capture completes; the session,
 * request and capture result are not forwarded.
 */
using System;
using Android.Hardware.Camera2;

namespace Flow.Forms.Droid
{
    public class CameraCaptureListener : CameraCaptureSession.CaptureCallback
    {
        public event EventHandler PhotoComplete;

        public override void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result)
        {
            PhotoComplete?.Invoke(this, EventArgs.Empty);
        }
    }
}
