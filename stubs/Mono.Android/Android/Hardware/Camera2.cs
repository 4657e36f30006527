// Stand-in for Android's Camera2 API (Mono.Android): the phone has a rear camera "0" and a front
// camera "1" (the front one offers a square preview size). Opening a camera and configuring a
// capture session answer through their callbacks on the handler's thread, as on Android; the phone
// records which camera previews.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Hardware.Camera2.Params;
using Android.OS;
using Android.Util;
using Android.Views;
using Java.Lang;

namespace Android.Hardware.Camera2
{
    public enum LensFacing
    {
        Front = 0,
        Back = 1
    }

    public enum CameraError
    {
        CameraInUse = 1,
        MaxCamerasInUse = 2,
        CameraDisabled = 3,
        CameraDevice = 4,
        CameraService = 5
    }

    public enum CameraTemplate
    {
        Preview = 1
    }

    public sealed class CameraManager : Java.Lang.Object
    {
        internal static readonly CameraManager Instance = new CameraManager();

        readonly Dictionary<string, CameraCharacteristics> cameras = new Dictionary<string, CameraCharacteristics>
        {
            ["0"] = new CameraCharacteristics(LensFacing.Back, new Size(1920, 1080), new Size(1280, 720), new Size(640, 480)),
            ["1"] = new CameraCharacteristics(LensFacing.Front, new Size(1280, 720), new Size(720, 720), new Size(640, 480))
        };

        internal volatile string PreviewingCameraId;

        public string[] GetCameraIdList() => cameras.Keys.ToArray();

        public CameraCharacteristics GetCameraCharacteristics(string cameraId) =>
            cameras.TryGetValue(cameraId, out var characteristics) ? characteristics : throw new ArgumentException("CameraAccessException: no camera " + cameraId);

        public void OpenCamera(string cameraId, CameraDevice.StateCallback callback, Handler handler)
        {
            // No permission check is made, unlike Android, which throws SecurityException when the
            // app lacks the CAMERA permission; OnDisconnected and OnError of the callback are
            // never called by this stub.
            GetCameraCharacteristics(cameraId);
            var device = new CameraDevice(cameraId);
            // With a null handler and no looper on the calling thread, the callback goes to the
            // main looper here, whereas Android throws IllegalArgumentException.
            Post(handler, () => callback.OnOpened(device));
        }

        /// <summary>Callbacks go to the handler's looper, or to the calling thread's.</summary>
        internal static void Post(Handler handler, Action callback) =>
            (handler ?? new Handler(Looper.MyLooper() ?? Looper.MainLooper)).Post(callback);
    }

    public sealed class CameraCharacteristics : Java.Lang.Object
    {
        public static readonly Key LensFacing = new Key();
        public static readonly Key ScalerStreamConfigurationMap = new Key();

        readonly Dictionary<Key, Java.Lang.Object> values;

        internal CameraCharacteristics(Android.Hardware.Camera2.LensFacing facing, params Size[] previewSizes) =>
            values = new Dictionary<Key, Java.Lang.Object>
            {
                [LensFacing] = new Integer((int)facing),
                [ScalerStreamConfigurationMap] = new StreamConfigurationMap(previewSizes)
            };

        public Java.Lang.Object Get(Key key) => values.TryGetValue(key, out var value) ? value : null;

        public sealed class Key : Java.Lang.Object
        {
        }
    }

    public sealed class CameraDevice : Java.Lang.Object
    {
        bool closed;

        internal CameraDevice(string id) => Id = id;

        public string Id { get; }

        public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate templateType) => new CaptureRequest.Builder();

        public void CreateCaptureSession(IList<Surface> outputs, CameraCaptureSession.StateCallback callback, Handler handler)
        {
            var session = new CameraCaptureSession(this);
            CameraManager.Post(handler, () =>
            {
                // A closed device is reported through OnConfigureFailed here, whereas Android
                // throws IllegalStateException from CreateCaptureSession itself.
                if (closed || outputs.Count == 0)
                    callback.OnConfigureFailed(session);
                else
                    callback.OnConfigured(session);
            });
        }

        public void Close()
        {
            closed = true;
            if (CameraManager.Instance.PreviewingCameraId == Id)
                CameraManager.Instance.PreviewingCameraId = null;
        }

        internal bool IsClosed => closed;

        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnOpened(CameraDevice camera);

            public abstract void OnDisconnected(CameraDevice camera);

            public abstract void OnError(CameraDevice camera, [Android.Runtime.GeneratedEnum] CameraError error);
        }
    }

    public sealed class CameraCaptureSession : Java.Lang.Object
    {
        internal CameraCaptureSession(CameraDevice device) => Device = device;

        public CameraDevice Device { get; }

        /// <summary>Streams the request's frames to its targets until the device closes.</summary>
        public int SetRepeatingRequest(CaptureRequest request, CaptureCallback listener, Handler handler)
        {
            if (Device.IsClosed || request.Targets.Count == 0)
                throw new InvalidOperationException("IllegalStateException: no open device or no target");
            CameraManager.Instance.PreviewingCameraId = Device.Id;
            // The sequence id is always 1 and the listener and handler are ignored here, unlike
            // Android, which returns a new id for each request and reports each capture to the
            // listener.
            return 1;
        }

        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnConfigured(CameraCaptureSession session);

            public abstract void OnConfigureFailed(CameraCaptureSession session);
        }

        public abstract class CaptureCallback : Java.Lang.Object
        {
            public virtual void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result)
            {
            }
        }
    }

    public sealed class CaptureRequest : Java.Lang.Object
    {
        internal List<Surface> Targets { get; } = new List<Surface>();

        public sealed class Builder : Java.Lang.Object
        {
            readonly CaptureRequest request = new CaptureRequest();

            public void AddTarget(Surface outputTarget) => request.Targets.Add(outputTarget);

            public CaptureRequest Build() => request;
        }
    }

    public sealed class TotalCaptureResult : Java.Lang.Object
    {
    }
}

namespace Android.Hardware.Camera2.Params
{
    public sealed class StreamConfigurationMap : Java.Lang.Object
    {
        readonly Size[] surfaceTextureSizes;

        internal StreamConfigurationMap(Size[] surfaceTextureSizes) => this.surfaceTextureSizes = surfaceTextureSizes;

        /// <summary>The sizes a camera can stream to outputs of the class (preview: SurfaceTexture).</summary>
        public Size[] GetOutputSizes(Class klass) => klass.Type == typeof(SurfaceTexture) ? surfaceTextureSizes : null;
    }
}
