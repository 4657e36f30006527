/*
 * Chat bubble view models: each subclass supplies GetText, and Text exposes it for binding. The
 * loading bubble shows "...", and the retry bubble shows a localized error string. Media and
 * results bubbles return empty text. ChatResponseViewModel turns the user's stored answer into a
 * sentence chosen by response type and caches it. All message-based types read from a
 * UserMessageModel that must be assigned before Text or Media is read.
 */
using System;
using System.Globalization;
using ValbeVel.Localization;

namespace ValbeVel
{
	public abstract class ChatViewModel
	{
		public abstract string GetText();
		/// <summary>
		/// Text calls GetText on every read, so only ChatResponseViewModel, which caches, avoids
		/// recomputing.
		/// </summary>
		public string Text => GetText();
    }

	public class ChatLoadingViewModel : ChatViewModel
	{
		public override string GetText()
		{
			return "...";
		}
	}

	public class ChatMessageViewModel : ChatViewModel
	{
		public UserMessageModel Message { get; set; }

		public override string GetText()
		{
			return Message.Text;
		}

		/// <summary>
		/// Media reads and writes straight through to the wrapped message, so a change here changes
		/// the shared UserMessageModel.
		/// </summary>
		public virtual MessageMediaContent Media
		{
			get => Message.Media;
			set => Message.Media = value;
		}

		public Tuple<int, int> MediaThumbnailSize { get; set; }

        
	}

	public class ChatRetryMessageViewModel : ChatMessageViewModel
	{
		public override string GetText()
		{
			return Lang.ChatRetryMessageViewModel_GetText_An_error_happened__Please_try_again;
		}
	}

    public class ChatResponseViewModel : ChatMessageViewModel
    {
        /// <summary>
        /// Holds the rendered text; it stays null until the first GetText call.
        /// </summary>
        string text;
        /// <summary>
        /// The response type is checked first. A "datetime" or "free-text" type whose value is
        /// missing or of the wrong model type falls through to the placeholder without looking at
        /// selected options. Only other types use SelectedOptions: one option gives its text, and
        /// two or more give the localized count message.
        /// </summary>
        string RenderText()
        {
            if (Message.ResponseType == "datetime")
            {
                var value = Message.ResponseValue as DatetimeResponseValueModel;
                if (value != null)
                {
                    var localTime = value.Datetime.ToLocalTime();
                    // Converts to local time, then formats as the full weekday name, the day
                    // without padding and the abbreviated month, followed by the current culture's
                    // short time pattern.
                    return localTime.ToString("dddd, d MMM, " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
                }
            }
            else if (Message.ResponseType == "free-text")
            {
                var value = Message.ResponseValue as FreeTextResponseValueModel;
                if (value?.FreeText != null)
                {
                    return value.FreeText;
                }
            }
            else if (Message.SelectedOptions != null && Message.SelectedOptions.Count > 0)
            {
                if (Message.SelectedOptions.Count == 1)
                    return Message.SelectedOptions[0].text;
                else
                    return String.Format(Lang.ChatResponseViewModel_RenderText__0__options_selected, Message.SelectedOptions.Count);
                
            }
            
            return "<Unknown response type>";
        }
        
        public override string GetText()
        {
            // Rendered once and cached, so later changes to Message are not reflected in Text.
            if (text == null)
                text = RenderText();
            return text;
        }

    }

    public class ChatMediaMessageViewModel : ChatMessageViewModel
    {
		public override string GetText()
		{
			return "";
		}
    }

	public class ChatMadrsResultsMessageViewModel : ChatMessageViewModel
	{
		public override string GetText()
		{
			return "";
		}
	}

    public class ChatMediaResponseViewModel : ChatResponseViewModel
    {
        /// <summary>
        /// Only the getter is overridden: it returns the selected option's media, or null without a
        /// selection. The setter stays the inherited one.
        /// </summary>
        public override MessageMediaContent Media
        {
            get {
                if (Message.SelectedOption != null)
                    return Message.SelectedOption.Media;
                return null;
            }
        }

        public override string GetText()
        {
            // Returns empty text and does not use the inherited cached rendering.
            return "";
        }
    }
}
