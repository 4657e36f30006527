/*
 * Shows each response option of the current message as a tappable image and reports the tapped
 * option as the user's answer. Every time a message is set, the image list is cleared and rebuilt,
 * and each image is 130 units high. A tap counts only while input is enabled. It reports that one
 * option and then turns input off, so later taps do nothing. When an image finishes loading, its
 * width is changed to keep the picture's aspect ratio at the fixed height.
 */
using Flow.Forms.CustomRenderer;
using ValbeVel;
using FFImageLoading.Forms;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace Flow.Forms.Views.ChatInputViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SingleImageChatInputView : BaseChatInputView
    {
        public override bool IsInputEnabled
        {
            get => enabled;
            set
            {
                enabled = value;
                // Turns each image's own tap handling on or off as well. This expects every child
                // to be a CachedImage, like the ones OnMessageSet adds.
                ImagesStackLayout.Children.ForEach(child => (child as FFImageLoading.Forms.CachedImage).IsEnabled = value);
            }
        }
        private bool enabled = true;
        const int ImageHeight = 130;
        public SingleImageChatInputView()
        {
            InitializeComponent();
        }

        public override void OnMessageSet()
        {
            // Clearing first stops images from an earlier message from piling up when a new one is
            // set.
            ImagesStackLayout.Children.Clear();
            if (Message.Options != null && Message.Options.Count > 0)
            {
                foreach (MessageResponseOptionModel option in Message.Options)
                {
                    CachedImage imageView = new FFImageLoading.Forms.CachedImage
                    {
                        Source = option.Media.Url,
                        HeightRequest = ImageHeight,
                        WidthRequest = ImageHeight,
                        BackgroundColor = Color.White,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.Start,
                        LoadingPlaceholder = "resource://Flow.Forms.Resources.image-loading.png",
                        ErrorPlaceholder = "resource://Flow.Forms.Resources.image-loading-error.png",
                        Aspect = Aspect.AspectFill
                    };
                    imageView.Success += ImageView_Success;
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    // The handler uses this loop iteration's own option, so each image reports its
                    // own choice. Turning input off after the report blocks a second selection.
                    tapGestureRecognizer.Tapped += (s, e) =>
                    {
                        if (IsInputEnabled)
                        {
                            NotifyOptionSelected(new MessageResponseOptionModel[] { option }, null);
                            IsInputEnabled = false;
                        }
                    };
                    imageView.GestureRecognizers.Add(tapGestureRecognizer);
                    ImagesStackLayout.Children.Add(imageView);
                }
                // Only set when there is at least one option.
                NeededHeight = ImageHeight;
            }
        }

        private void ImageView_Success(object sender, FFImageLoading.Forms.CachedImageEvents.SuccessEventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() => {
                var imageView = sender as FFImageLoading.Forms.CachedImage;
                var height = e.ImageInformation.OriginalHeight;
                // The double cast avoids integer division. For example, an image 400 wide and 200
                // high gives a ratio of 2.0 and a width of 260.
                double ratio = e.ImageInformation.OriginalWidth / (double)height;
                imageView.WidthRequest = ratio * ImageHeight;
            });
        }
    }
}
