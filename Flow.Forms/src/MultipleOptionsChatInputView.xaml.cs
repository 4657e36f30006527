/*
 * Multiple-choice reply input: each option of the current Message becomes a tappable bubble in
 * BubbleStackLayout, taps toggle the option in a shared selection set, and the confirm button is
 * enabled only when Message.ValidateNumResponses accepts the selection count. OnMessageSet
 * rebuilds bubbles and selection, writes an instruction from the min/max response limits and sets
 * an estimated height. Later layout size changes replace that estimate with the measured stack
 * height plus the bottom bar. Confirming passes a copy of the selection to NotifyOptionSelected
 * and collapses NeededHeight to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValbeVel;
using ValbeVel.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

#nullable enable

namespace Flow.Forms
{
    public partial class MultipleOptionsChatInputView : BaseChatInputView
    {
        /// <summary>
        /// Fixed height added to the bubble area in every NeededHeight calculation.
        /// </summary>
        private const int bottomBarHeight = 50;

        public override bool IsInputEnabled  
        {
            get => enabled;
            set
            {
                enabled = value;

                // The cast relies on every child being a ChatBubbleViewContainer, which is all
                // SetOptionsInBubbles adds.
                BubbleStackLayout.Children.ForEach(child =>
                {
                    ((ChatBubbleViewContainer) child).Bubble.Enabled = value;
                });
            }
        }

        private bool enabled = true;

        /// <summary>
        /// Set semantics ignore duplicate adds; the set is emptied on each new message.
        /// </summary>
        private readonly HashSet<MessageResponseOptionModel> selectedOptions = new HashSet<MessageResponseOptionModel>();
        
        public MultipleOptionsChatInputView()
        {
            InitializeComponent();

            BubbleStackLayout.SizeChanged += BubbleStackLayout_SizeChanged;
            
            ConfirmButton.IsEnabled = false;
        }
        
        public override void OnMessageSet()
        {
            // Release old stuff, the previous message's selection included
            BubbleStackLayout.Children.Clear();
            // Without this, options chosen for a previous message would still count toward
            // validation.
            selectedOptions.Clear();
            ConfirmButton.IsEnabled = false;
            
            // setup instruction
            SetInstructionLabel();

            if (Message.Options != null && Message.Options.Count > 0) 
            {
                SetOptionsInBubbles(Message.Options);

                // Estimate of 40 per option: 3 options give 170, 6 give 290, which
                // UpdateNeededHeight caps to 250.
                UpdateNeededHeight(Message.Options.Count * 40 + bottomBarHeight);
            }
        }
        
        #region Setup of UI

        /// <summary>
        /// Create response bubbles for each response option. Each bubble will toggle it's colors on tap.
        /// </summary>
        /// <param name="messageOptions">The message options, for which to create response bubbles for</param>
        private void SetOptionsInBubbles(IEnumerable<MessageResponseOptionModel> messageOptions)
        {
            foreach (var option in messageOptions)
            {
                // Setup visuals
                var bubble = new ChatBubbleView
                {
                    IsResponse = true,
                    IsTappable = true,
                    Text = option.text,
                    Selected = false,
                };

                var container = new ChatBubbleViewContainer
                {
                    Bubble = bubble
                };

                // Define logic aspect
                bubble.Tapped += () =>
                {
                    // The closure captures this bubble and its option, so each tap flips only its
                    // own entry.
                    bubble.Selected = !bubble.Selected;
                    if (bubble.Selected)
                        selectedOptions.Add(option);
                    else
                        selectedOptions.Remove(option);
                    
                    // Update confirm button
                    ConfirmButton.IsEnabled = Message.ValidateNumResponses(selectedOptions.Count);
                };
                
                // Add to visuals
                this.BubbleStackLayout.Children.Add(container);
            }
        }
        
        private void SetInstructionLabel()
        {
            // When MinNumResponses is -1, the minimum falls back to 1.
            int min = 1;
            int max = Message.MaxNumResponses;
            if (Message.MinNumResponses != -1)
                min = Message.MinNumResponses;
            
            // Set instruction visuals
            if (min != -1 && max != -1)
            {
                InstructionLabel.Text = string.Format(Lang.MultipleChoiceInputView_OnMessageSet_Select__0__to__1__options, min, max);
            }
            else if (min == 1)
            {
                 InstructionLabel.Text = Lang.MultipleChoiceInputView_OnMessageSet_Select_at_least_one_option;
            }
            else // min is > 1
            {
                // Reached when max is -1 and min is anything other than 1.
                InstructionLabel.Text = string.Format(Lang.MultipleChoiceInputView_OnMessageSet_Select_at_least__0__options, min);
            }
        }

        #endregion

        #region Events

        private void ConfirmButton_Clicked(object? sender, EventArgs e)
        {
            // ToArray hands over a snapshot, so later taps do not change what was sent.
            NotifyOptionSelected(selectedOptions.ToArray(), null);

            NeededHeight = 0;
        }

        private void BubbleStackLayout_SizeChanged(object? sender, EventArgs e)
        {
            // Measured height replaces the estimate: a 120-high stack gives 170.
            UpdateNeededHeight(BubbleStackLayout.Height + bottomBarHeight);
        }

        /// <summary>
        /// Updates this view's NeededHeight
        /// </summary>
        /// <param name="height">the new value of this views NeededHeight</param>
        private void UpdateNeededHeight(double height)
        {
            if (height > 250) // Cap the height
                height = 250;

            NeededHeight = height;
        }

        #endregion
    }
}
