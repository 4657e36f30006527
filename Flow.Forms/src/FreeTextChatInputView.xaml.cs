/*
 * Single-line free-text reply input for a chat message: the send button is enabled only while the
 * box holds text, and NeededHeight follows the taller of the text box and send button. A send with
 * non-blank text disables input, collapses NeededHeight to zero, passes a
 * FreeTextResponseValueModel to NotifyOptionSelected and unhooks the text and size handlers, so
 * later edits neither resize the view nor toggle the button.
 */
using System;
using ValbeVel;
using Plugin.Multilingual;
using Xamarin.Essentials;
using Xamarin.Forms;

#nullable enable

namespace Flow.Forms
{
    public partial class FreeTextChatInputView : BaseChatInputView
    {
        private const int ExtraHeight = 5;

        /// <summary>
        /// Starts false, so size changes are ignored until input is switched on.
        /// </summary>
        private bool enabled;

        public override bool IsInputEnabled 
        {
            get => enabled;
            
            set
            {
                enabled = value;
                // Only the text box is toggled; the send button stays driven by text length.
                TextInput.IsEnabled = value;
            }
        }

        public FreeTextChatInputView()
        {
            InitializeComponent();
            
            TextInput.SizeChanged += OnTextInputOnSizeChanged;
            SendButton.IsEnabled = false;
            TextInput.TextChanged += OnTextInputOnTextChanged;
        }

        /// <summary>
        /// Calculate the minimal layout height, based on size of the elements hosted in the Grid with padding, and also based on which element is largest.
        /// </summary>
        /// <returns>The height of the largest element plus a small padding.</returns>
        private double CalcNeededHeight()
        {
            // Example: button 40 and text box 36 give 40 + 5 = 45.
            return Math.Max(SendButton.Height, TextInput.Height) + ExtraHeight; // Add small padding
        }

        private void OnTextInputOnTextChanged(object? sender, TextChangedEventArgs? args)
        {
            // Whitespace counts here, so the button can light up for spaces alone; the click
            // handler rejects blank text.
            SendButton.IsEnabled =  TextInput.Text.Length > 0;
        }

        private void OnTextInputOnSizeChanged(object? sender, EventArgs? args)
        {
            // While disabled after a send, this keeps the view from growing back from zero.
            if(IsInputEnabled)
                NeededHeight = CalcNeededHeight();
        }

        private void SendButton_Clicked(object? sender, EventArgs e)
        {
            if (IsInputEnabled && !string.IsNullOrWhiteSpace(TextInput.Text))
            {
                // Disabling first turns repeated clicks into no-ops.
                IsInputEnabled = false;
                NeededHeight = 0;
                // The text is captured before the box is cleared on the next line.
                FreeTextResponseValueModel response = new FreeTextResponseValueModel {FreeText = TextInput.Text};
                TextInput.Text = string.Empty;
                NotifyOptionSelected(null, response);
                
                // Remove events
                TextInput.TextChanged -= OnTextInputOnTextChanged;
                TextInput.SizeChanged -= OnTextInputOnSizeChanged;
            }
        }

        public override void OnMessageSet()
        {
            // Sizes straight from the current control heights, whatever the enabled state.
            NeededHeight = CalcNeededHeight();
        }

        public override void OnAppeared()
        {
            TextInput.Focus();
            base.OnAppeared();
        }
    }
}
