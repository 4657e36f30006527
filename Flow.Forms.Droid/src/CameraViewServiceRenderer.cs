/*
 * Builds the Android camera view for a shared CameraView the first time an element is attached. It
 * opens the requested camera, copies back whether square preview is supported, installs the native
 * view and then tells the element the camera is open.
 */
using Android.Content;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Flow.Forms.Droid;

[assembly: ExportRenderer(typeof(Flow.Forms.CameraView), typeof(CameraViewServiceRenderer))]
namespace Flow.Forms.Droid
{
    public class CameraViewServiceRenderer : ViewRenderer<CameraView, CameraDroid>
    {
        CameraDroid nativeCameraView;

        public CameraViewServiceRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<CameraView> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                // Falls back to the rear camera when there is no new element.
                var camera = e.NewElement?.Camera ?? CameraOptions.Rear;
                nativeCameraView = new CameraDroid(Context);
                nativeCameraView.OpenCamera(camera);
                if (e.NewElement != null)
                {
                    e.NewElement.IsSupportingSquarePreview = nativeCameraView.IsSupportingSquarePreview;
                }

                SetNativeControl(nativeCameraView);
                e.NewElement?.NotifyCameraOpened();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
