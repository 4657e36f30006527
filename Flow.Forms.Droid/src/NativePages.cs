/*
 * Plays a YouTube video in a separate activity and reports whether it played to the end. A
 * listener is hooked to the main activity's results before the activity starts, the video id
 * travels as an intent extra, and the awaited result is true only for Ok.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Flow.Forms.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(NativePages))]
namespace Flow.Forms.Droid
{
    public class NativePages : INativePages
    {
        public async Task<bool> PlayYouTubeVideoInActivity(string youTubeVideoId)
        {
            var resultListener = new ActivityResultListener(MainActivity.Instance);

            Intent youTubeIntent = new Intent(Application.Context, typeof(YouTubeActivity));
            youTubeIntent.PutExtra("youTubeVideoId", youTubeVideoId);
            MainActivity.Instance.StartActivityForResult(youTubeIntent, 0);

            var resultCode = await resultListener.Task;
            return resultCode == Result.Ok;
        }
    }

    public class ActivityResultListener
    {
        public Task<Result> Task { get { return Complete.Task; } }

        private TaskCompletionSource<Result> Complete = new TaskCompletionSource<Result>();

        public ActivityResultListener(MainActivity activity)
        {
            activity.ActivityResult += OnActivityResult;
        }

        /// <summary>
        /// Completes on the first result of any request code and then unsubscribes, so each
        /// listener reports once.
        /// </summary>
        void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            MainActivity.Instance.ActivityResult -= OnActivityResult;
            Complete.TrySetResult(resultCode);
        }
    }
}
