/*
 * A message cell whose bubble is 20 units high and holds an 8-unit-high animated loading image
 * taken from an embedded resource.
 */
using ValbeVel;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace Flow.Forms.Views
{
    public class ChatLoadingViewCell : MessageViewCell
    {
        public ChatLoadingViewCell()
        {
            this.bubbleView.HeightRequest = 20;
            this.bubbleView.Content = new CachedImage { Source = "resource://Flow.Forms.Resources.chatLoadingIndicator.gif", HeightRequest = 8 };
        }
    }
}
