/*
 * Forwards a capture session's configuration outcome to whichever delegate a caller has assigned:
 * success goes to OnConfiguredAction and failure to OnConfigureFailedAction. An unassigned
 * delegate makes that outcome a no-op.
 */
using System;
using Android.Hardware.Camera2;

namespace Flow.Forms.Droid
{
    public class CameraCaptureStateListener : CameraCaptureSession.StateCallback
    {
        public Action<CameraCaptureSession> OnConfigureFailedAction;
        public Action<CameraCaptureSession> OnConfiguredAction;

        public override void OnConfigureFailed(CameraCaptureSession session)
        {
            OnConfigureFailedAction?.Invoke(session);
        }

        public override void OnConfigured(CameraCaptureSession session)
        {
            OnConfiguredAction?.Invoke(session);
        }
    }
}
