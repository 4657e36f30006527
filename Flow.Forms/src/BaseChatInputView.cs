/*
 * Base for chat input controls: subclasses fill themselves from Message in OnMessageSet, report
 * their height through NeededHeight, and pass the user's answer to OptionSelected listeners
 * through NotifyOptionSelected, which attaches the current message.
 */
using ValbeVel;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Flow.Forms
{
    public abstract class BaseChatInputView : ContentView
    {
        public delegate void OptionSelectedEventHandler(IList<MessageResponseOptionModel> responseOptions, object responseValue, UserMessageModel message);
        public event OptionSelectedEventHandler OptionSelected;

        public delegate void NeededHeightChangedEventHandler(double neededHeight);
        public event NeededHeightChangedEventHandler NeededHeightChanged;

        private double neededHeight = -1;
        public double NeededHeight
        {
            get => neededHeight;
            // Rounds to one decimal and raises NeededHeightChanged only on a change; e.g. 49.96
            // becomes 50.0, and a later 50.04 also rounds to 50.0, so no event fires. The starting
            // value of -1 makes the first non-negative value always fire.
            protected set
            {
                var v = Math.Round(value, 1);
                if (!v.Equals(this.neededHeight))
                {
                    this.neededHeight = v;
                    NeededHeightChanged?.Invoke(neededHeight);
                }
            }
        }

        private UserMessageModel message;
        public UserMessageModel Message
        {
            get => message;
            set
            {
                message = value;
                OnMessageSet();
            }
        }

        public void NotifyOptionSelected(MessageResponseOptionModel[] options, object responseValue)
        {
            OptionSelected?.Invoke(options, responseValue, message);
        }

        public virtual void OnAppeared()
        {

        }

        public abstract void OnMessageSet();
        public abstract bool IsInputEnabled { get; set; }
    }
}
