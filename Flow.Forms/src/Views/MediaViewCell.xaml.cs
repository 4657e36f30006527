/*
 * Shows a media message's thumbnail in a ChatMediaView. Incoming media is aligned to the start of
 * the row, and responses are aligned to the end.
 */
using Flow.Forms.Views;
using ValbeVel;
using Xamarin.Forms;

namespace Flow.Forms.Views
{
	public partial class MediaViewCell : ViewCell
	{

		public MediaViewCell()
		{
			InitializeComponent();

			this.Container.Padding = ChatBubbleViewContainer.BubblePadding;

		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Clearing first stops a reused cell from showing the previous thumbnail when the new
			// context has no media or isn't a media view model.
			this.MediaView.ImageSource = null;
			if (BindingContext is ChatMediaMessageViewModel viewModel) {
				this.MediaView.ImageSource = viewModel.Media?.ThumbnailUrl;
				this.MediaView.HorizontalOptions = LayoutOptions.Start;
			} else if (BindingContext is ChatMediaResponseViewModel responseViewModel) {
				this.MediaView.ImageSource = responseViewModel.Media?.ThumbnailUrl;
				this.MediaView.HorizontalOptions = LayoutOptions.EndAndExpand;
			}
		}
	}
}
