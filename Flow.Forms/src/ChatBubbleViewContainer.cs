/*
 * A two-column grid that places its one bubble on the right for responses and on the left
 * otherwise, with a fixed 80-unit column as the empty side. Setting Bubble removes the previous
 * bubble and calls UpdateAlignment, so the bubble's IsResponse must already be set when it is
 * assigned.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace Flow.Forms
{
    /// <summary>
    /// Responsible for: 
    ///   ! Aligning bubbles to left/right
    /// </summary>
    public class ChatBubbleViewContainer : Grid
    {
        public const int HorizontalBubbleMargin = 80;

        public static readonly GridLength GridLayoutEmpty = new GridLength(HorizontalBubbleMargin, GridUnitType.Absolute);
        public static readonly GridLength GridLayoutBubbleFill = new GridLength(1, GridUnitType.Star);

        public static readonly Thickness BubblePadding = new Thickness(5, 5, 5, 5);

        private ChatBubbleView bubble;
        public ChatBubbleView Bubble
        {
            get => bubble;
            set
            {
                if (bubble != null) Children.Remove(bubble);
                bubble = value;
                UpdateAlignment();
            }
        }

        public ChatBubbleViewContainer()
        {
            Padding = BubblePadding;

            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLayoutEmpty });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLayoutBubbleFill });
        }

        public void UpdateAlignment()
        {
            // For a response, column 0 is the 80-unit gap and the bubble fills column 1; otherwise
            // the bubble fills column 0 and the gap sits in column 1. This reads bubble, so Bubble
            // must be set first.
            if (bubble.IsResponse)
            {
                ColumnDefinitions[0].Width = GridLayoutEmpty;
                ColumnDefinitions[1].Width = GridLayoutBubbleFill;
                Children.Add(bubble, 1, 0);
            }
            else
            {
                ColumnDefinitions[0].Width = GridLayoutBubbleFill;
                ColumnDefinitions[1].Width = GridLayoutEmpty;
                Children.Add(bubble, 0, 0);
            }
        }
    }
}
