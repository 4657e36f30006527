/*
 * Keeps a CameraDroid's device and opening flag in step with the camera device lifecycle. An
 * opened device is stored and its preview started, while a disconnection or an error closes the
 * device and clears it.
 */
using Android.Hardware.Camera2;

namespace Flow.Forms.Droid
{
    public class CameraStateListener : CameraDevice.StateCallback
    {
        public CameraDroid Camera;

        public override void OnOpened(CameraDevice camera)
        {
            if (Camera == null)
                return;

            Camera.CameraDevice = camera;
            Camera.StartPreview();
            Camera.OpeningCamera = false;
        }

        public override void OnDisconnected(CameraDevice camera)
        {
            if (Camera == null)
                return;

            camera.Close();
            Camera.CameraDevice = null;
            Camera.OpeningCamera = false;
        }

        public override void OnError(CameraDevice camera, [Android.Runtime.GeneratedEnum] CameraError error)
        {
            // Closes the device even when no CameraDroid is attached, unlike the disconnect path.
            camera.Close();

            if (Camera == null)
                return;

            Camera.CameraDevice = null;
            Camera.OpeningCamera = false;
        }
    }
}
