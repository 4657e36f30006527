/*
 * Displays a text chat message in a bubble built in code. The bubble is marked as a response when
 * the view model is a ChatResponseViewModel.
 */
using Flow.Forms.Views;
using ValbeVel;
using Xamarin.Forms;

namespace Flow.Forms.Views
{
	public partial class MessageViewCell : ViewCell
	{

		protected readonly ChatBubbleView bubbleView;
		private readonly ChatBubbleViewContainer bubbleContainer;

		public MessageViewCell()
		{
			this.InitializeComponent();
			this.IsEnabled = false;

			bubbleView = new ChatBubbleView();
			// The container holds the bubble and is responsible for aligning it within the row.
			bubbleContainer = new ChatBubbleViewContainer { Bubble = bubbleView };
			View = bubbleContainer;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			if (BindingContext is ChatMessageViewModel viewModel)
			{
				this.bubbleView.Text = viewModel.Text;
				this.bubbleView.IsResponse = viewModel is ChatResponseViewModel;
				// Runs after IsResponse is set, so the alignment reflects the new message's side.
				bubbleContainer.UpdateAlignment();
			}
		}
	}
}
