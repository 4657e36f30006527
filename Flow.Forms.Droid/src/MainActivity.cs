using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Flow.Forms.Droid
{
    /// <summary>
    /// The app's start: Android creates it from the launcher, and it hosts the Forms app. Results of
    /// the activities it starts are passed on through ActivityResult.
    /// </summary>
    [Activity(Label = "Flow", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        public delegate void ActivityResultEventHandler(int requestCode, Result resultCode, Intent data);

        public event ActivityResultEventHandler ActivityResult;

        public static MainActivity Instance { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            Instance = this;
            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            ActivityResult?.Invoke(requestCode, resultCode, data);
        }
    }
}
