/*
 * Checks two behaviours of the Android head on the phone. A YouTube activity reports whether its
 * video was watched to the end, and a camera view set to the front camera opens that camera and
 * starts its preview. Each test launches the app first and drives the UI through Instrumentation
 * on the main thread.
 */
using System.Threading.Tasks;
using Flow.Forms.Droid;
using Instrumentation = Android.App.Instrumentation;
using Xamarin.Forms;
using Xunit;

namespace Flow.Forms.Tests
{
    public class AndroidHeadTests
    {
        [Fact]
        public async Task YouTubeVideoIsWatchedOnlyWhenItEnds()
        {
            Phone.Launch();

            Assert.True(await Instrumentation.RunOnMainSync(() => App.Instance.ShowYouTubeActivity("video-to-the-end")));

            // The task is kept rather than awaited, so that the back press below can close the
            // activity while the call still waits for its result, which must then be false.
            var leftEarly = Instrumentation.RunOnMainSync(() => App.Instance.ShowYouTubeActivity("video-left-early"));
            Phone.Until(() => MainActivity.Instance != null && Instrumentation.CurrentActivity is YouTubeActivity);
            Instrumentation.PressBack();
            Assert.False(await leftEarly);
        }

        [Fact]
        public void FrontCameraViewOpensTheFrontCameraAndPreviews()
        {
            Phone.Launch();
            var opened = false;

            Instrumentation.RunOnMainSync(() =>
            {
                var cameraView = new CameraView { Camera = CameraOptions.Front };
                cameraView.CameraOpened += (sender, e) => opened = true;
                Application.Current.MainPage.Navigation.PushModalAsync(new ContentPage { Content = cameraView });
            });

            Phone.Until(() => Instrumentation.PreviewingCameraId != null);
            Assert.Equal("1", Instrumentation.PreviewingCameraId); // the phone's front camera
            Assert.True(opened);
        }
    }
}
