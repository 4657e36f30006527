/*
 * Shows an image in a rounded frame at a fixed height of 180, with its width adjusted to the
 * image's aspect ratio once it has loaded. Tap support is added or removed through IsTappable.
 * Taps raise Tapped only while Enabled is true.
 */
using System;
using Flow.Forms.Views;
using Xamarin.Forms;

namespace Flow.Forms.Views
{
	public partial class ChatMediaView : Frame
	{
		public delegate void TappedEventHandler ();

		public bool Enabled { get; set; }
		public ImageSource ImageSource { 
			get => Image.Source;
			set => Image.Source = value;
		}

        public const int MaxHeight = 180;

        TapGestureRecognizer tapGestureRecognizer;

		public event TappedEventHandler Tapped;
		public bool IsTappable {
			get => tapGestureRecognizer != null;
			set
			{
				// Acts only when the value actually changes, so setting true twice never adds a
				// second recognizer and setting false twice never removes one that isn't there.
				if (IsTappable && !value) {
					GestureRecognizers.Remove(tapGestureRecognizer);
					tapGestureRecognizer = null;
				} else if (!IsTappable && value)
                {
                    tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += OnTappedGesture;
                    GestureRecognizers.Add(tapGestureRecognizer);
				}
			}
		}

		public ChatMediaView()
		{
			InitializeComponent ();

			CornerRadius = ChatBubbleView.BubbleCornerRadius;
			// Starts square until the real image size is known.
			Image.HeightRequest = MaxHeight;
			Image.WidthRequest = MaxHeight;
			Image.Success += Image_Success;
		}

		private void Image_Success(object sender, FFImageLoading.Forms.CachedImageEvents.SuccessEventArgs e)
		{
			Console.WriteLine("Image_Success");
            // The width follows the original proportions at the fixed height; a 400x200 image
            // gives a ratio of 2.0 and a width request of 360.
            double aspectRatio = (double)e.ImageInformation.OriginalWidth / e.ImageInformation.OriginalHeight;
			Image.WidthRequest = aspectRatio * MaxHeight;
        }


		void OnTappedGesture (object sender, System.EventArgs args)
		{
			// Taps arriving while Enabled is false are dropped, not queued.
			if (Enabled)
			{
				Tapped?.Invoke();
			}
		}
	}
}
