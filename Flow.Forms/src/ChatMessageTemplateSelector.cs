/*
 * Picks a chat cell template from the runtime type of each message view model. Media messages and
 * media responses share one template, MADRS results and loading items each get their own, and
 * anything else falls back to the plain message cell.
 */
using ValbeVel;
using Xamarin.Forms;

namespace Flow.Forms
{
    internal class ChatMessageTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate messageDataTemplate;
        private readonly DataTemplate mediaMessageDataTemplate;
        private readonly DataTemplate madrsResultGraphDataTemplate;
        private readonly DataTemplate loadingDataTemplate;

        /// <summary>
        /// The four templates are built once per selector, and the same instances are returned for
        /// every item.
        /// </summary>
        public ChatMessageTemplateSelector()
        {
            this.messageDataTemplate = new DataTemplate(typeof(Views.MessageViewCell));
            this.mediaMessageDataTemplate = new DataTemplate(typeof(Views.MediaViewCell));
            this.madrsResultGraphDataTemplate = new DataTemplate(typeof(Views.MadrsResultGraphViewCell));
            this.loadingDataTemplate = new DataTemplate(typeof(Views.ChatLoadingViewCell));
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if(item is ChatMediaMessageViewModel || item is ChatMediaResponseViewModel)
            {
                return mediaMessageDataTemplate;
            }
            else if (item is ChatMadrsResultsMessageViewModel)
            {
                return madrsResultGraphDataTemplate;
            }
            else if (item is ChatLoadingViewModel)
            {
                return loadingDataTemplate;
            }

            return messageDataTemplate;
        }
    }
}
