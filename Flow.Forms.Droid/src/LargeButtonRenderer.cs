/*
 * Applies to every Button: after the standard button renderer sets up the native control, it turns
 * off all-caps so the label shows in the case it was given.
 */
using Xamarin.Forms;
using Android.Content;
using Flow.Forms.Droid;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Button), typeof(LargeButtonRenderer))]
namespace Flow.Forms.Droid
{
    public class LargeButtonRenderer : ButtonRenderer
    {
        public LargeButtonRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);

            Control.SetAllCaps(false);
        }
    }
}
