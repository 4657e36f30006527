/*
 * Declares a view with bindable properties for which camera to use (rear by default) and whether a
 * square preview is supported (false by default), plus a CameraOpened event raised through
 * NotifyCameraOpened.
 */
using Xamarin.Forms;

namespace Flow.Forms
{
    public class CameraView : View
    {
        public CameraView()
        {
        }

        public CameraOptions Camera
        {
            get { return (CameraOptions)GetValue(CameraProperty); }
            set { SetValue(CameraProperty, value); }
        }

        public static readonly BindableProperty CameraProperty =
            BindableProperty.Create("Camera", typeof(CameraOptions), typeof(CameraView), CameraOptions.Rear);

        public bool IsSupportingSquarePreview
        {
            get { return (bool)GetValue(IsSupportingSquarePreviewProperty); }
            set { SetValue(IsSupportingSquarePreviewProperty, value); }
        }

        public static readonly BindableProperty IsSupportingSquarePreviewProperty =
            BindableProperty.Create("IsSupportingSquarePreview", typeof(bool), typeof(CameraView), false);

        public event System.EventHandler CameraOpened;

        /// <summary>
        /// Raises CameraOpened with null event args; nothing happens when no handler is attached.
        /// </summary>
        public void NotifyCameraOpened()
        {
            this.CameraOpened?.Invoke(this, null);
        }
    }
}
