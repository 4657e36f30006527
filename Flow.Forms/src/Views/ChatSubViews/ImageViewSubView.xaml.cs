/*
 * Shows one image in a chat overlay that slides away when the image is clicked, and clears its
 * backdrop color as it disappears.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms.Views.ChatSubViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageViewSubView : BaseChatSubView
    {
        /// <summary>
        /// Write-only: the value goes straight to the XAML Image element.
        /// </summary>
        public ImageSource ImageSource { set { Image.Source = value; } }
        public ImageViewSubView(string imageUrl)
        {
            InitializeComponent();
            // The string becomes an ImageSource through the implicit conversion in Xamarin.Forms:
            // an absolute URI loads remotely, anything else is treated as a file.
            ImageSource = imageUrl;
        }
        private async void ImageView_Clicked(object sender, EventArgs e)
        {
            await Dismiss(SubViewTransition.Slide);
        }
        public override void OnDisappearing()
        {
            
            Background.BackgroundColor = Color.Transparent;
            base.OnDisappearing();

        }
    }
}
