/*
 * A carousel card that shows either its video player or, when the bound item asks for
 * camera-assisted headset positioning, a camera mirror view in place of the hidden player. The
 * mirror view is created when the binding context changes, and each layout pass then sizes its
 * height from the card width. Play and pause only act on the video player.
 */
using Xamarin.Forms;
using FFImageLoading.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading;
using Octane.Xamarin.Forms.VideoPlayer;

namespace Flow.Forms
{
    public partial class VideoCarouselItemView : Frame
    {
        CameraMirrorView cameraMirrorView;
        public VideoCarouselItemView()
        {
            InitializeComponent();
        }

        protected override async void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (this.BindingContext is VideoCarouselItemViewModel item)
            {
                if (item.CameraAssistedHeadsetPositioning)
                {
                    this.VideoPlayer.IsVisible = false;
                    this.InitCameraView();
                }
                else
                {
                    this.VideoPlayer.IsVisible = true;
                }
            }
        }

        private void InitCameraView()
        {
            this.cameraMirrorView = new CameraMirrorView { HorizontalOptions = LayoutOptions.Fill };
            // Index 0 places the mirror ahead of the container's other children.
            this.Container.Children.Insert(0, this.cameraMirrorView);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            if (cameraMirrorView != null)
            {
                // Keeps the mirror square: a card 300 wide gets a mirror 300 high.
                cameraMirrorView.HeightRequest = width;
            }
            base.LayoutChildren(x, y, width, height);
        }

        public void PlayVideo()
        {
            this.VideoPlayer.Play();
        }

        public void StopVideo()
        {
            this.VideoPlayer.Pause();
        }
    }
}
