using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace Flow.Forms.Droid
{
    /// <summary>
    /// Native view of CameraView: opens the chosen camera through Camera2 and previews it.
    /// CameraStateListener starts the preview once the camera is open.
    /// </summary>
    public class CameraDroid : FrameLayout
    {
        public CameraDroid(Context context) : base(context)
        {
        }

        public CameraDevice CameraDevice { get; set; }

        /// <summary>
        /// True from OpenCamera until the camera is open or has failed, so a second call in between
        /// does nothing.
        /// </summary>
        public bool OpeningCamera { get; set; }

        public bool IsSupportingSquarePreview { get; private set; }

        /// <summary>
        /// IsSupportingSquarePreview is set from the camera's preview sizes before this returns; the
        /// camera itself opens asynchronously.
        /// </summary>
        public void OpenCamera(CameraOptions options)
        {
            if (OpeningCamera)
                return;
            OpeningCamera = true;

            var manager = (CameraManager)Context.GetSystemService(Context.CameraService);
            var facing = options == CameraOptions.Front ? LensFacing.Front : LensFacing.Back;
            foreach (var cameraId in manager.GetCameraIdList())
            {
                var characteristics = manager.GetCameraCharacteristics(cameraId);
                if (((Integer)characteristics.Get(CameraCharacteristics.LensFacing)).IntValue() != (int)facing)
                    continue;

                var map = (StreamConfigurationMap)characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                IsSupportingSquarePreview = map.GetOutputSizes(Class.FromType(typeof(SurfaceTexture))).Any(size => size.Width == size.Height);
                manager.OpenCamera(cameraId, new CameraStateListener { Camera = this }, null);
                return;
            }

            // No camera faces that way.
            OpeningCamera = false;
        }

        /// <summary>
        /// Requires CameraDevice; the preview repeats until the camera closes.
        /// </summary>
        public void StartPreview()
        {
            var surface = new Surface(new SurfaceTexture(0));
            var previewRequest = CameraDevice.CreateCaptureRequest(CameraTemplate.Preview);
            previewRequest.AddTarget(surface);
            CameraDevice.CreateCaptureSession(new List<Surface> { surface }, new CameraCaptureStateListener
            {
                OnConfiguredAction = session => session.SetRepeatingRequest(previewRequest.Build(), null, null)
            }, null);
        }
    }
}
