/*
 * Shows each option of the current message as a tappable response bubble. Tapping one bubble
 * reports that single option and disables every bubble, so only one answer can be sent. The height
 * requested from the container starts as an estimate based on the option count. It is then
 * replaced by the layout's real height and is capped at 220 in both cases.
 */
using System;
using ValbeVel;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SingleOptionChatInputView : BaseChatInputView
    {
        public override bool IsInputEnabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;

                // Every child is a ChatBubbleViewContainer because OnMessageSet adds only those,
                // so this cast holds.
                BubbleStackLayout.Children.ForEach(child => { 
                    ((ChatBubbleViewContainer)child).Bubble.Enabled = value; 
                });
            }
        }

        bool enabled = true;


        public SingleOptionChatInputView()
        {
            InitializeComponent();

            BubbleStackLayout.SizeChanged += BubbleStackLayout_SizeChanged;
        }

        public override void OnMessageSet()
        {
            // Clearing first stops a new message from appending to old bubbles. With null or empty
            // options the layout stays empty and NeededHeight is left unchanged.
            BubbleStackLayout.Children.Clear();

            if (Message.Options != null && Message.Options.Count > 0)
            {
                foreach (var option in Message.Options)
                {
                    var bubbleView = new ChatBubbleView
                    {
                        IsResponse = true,
                        IsTappable = true,
                        Text = option.text,
                    };

                    var bubbleViewContainer = new ChatBubbleViewContainer
                    {
                        Bubble = bubbleView
                    };

                    bubbleView.Tapped += () =>
                    {
                        NotifyOptionSelected(new MessageResponseOptionModel[] { option }, null);
                        // Disables all bubbles, including the tapped one, so a second tap cannot
                        // send another option.
                        IsInputEnabled = false;
                    };

                    BubbleStackLayout.Children.Add(bubbleViewContainer);
                }

                // Allows 42 per option plus 10. For example, 3 options give 136, while 6 options
                // give 262, which is capped to 220.
                UpdateNeededHeight(Message.Options.Count * 42 + 10);
            }
        }

        void BubbleStackLayout_SizeChanged(object sender, EventArgs e)
        {
            // After layout, the measured height replaces the option-count estimate.
            UpdateNeededHeight(BubbleStackLayout.Height);
        }

        void UpdateNeededHeight(double height)
        {
            if (height > 220)
            {
                height = 220;
            }

            NeededHeight = height;
        }
    }
}
