using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading;
using ValbeVel;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;

namespace Flow.Forms
{
    public class SessionChatViewModel
    {
        public delegate void InputMessageChangedEventHandler(UserMessageModel message);
        public event InputMessageChangedEventHandler? InputMessageChanged;

        /// <summary>
        /// All timings are in milliseconds.
        /// </summary>
        private const int AddMessageTimeout = 500;
        private const int ShowLoadingTimeout = 300;
        private const int MaxMessageTimeout = 15000;
        private const int MaxMessageTimeoutAfterResponse = 1500;
        private const int MessageTimeoutPerLetter = 30;

        public ObservableCollection<ChatViewModel> ? MessageViewModels { get; private set; }

        private UserMessageModel? inputMessage;
        private UserMessageModel? InputMessage
        {
            get => inputMessage;
            set
            {
                inputMessage = value;
                InputMessageChanged?.Invoke(inputMessage);
            }
        }

        public TreatmentSessionController SessionController { get; }

        public float TextTimeoutMultiplier;

        public SessionChatViewModel(TreatmentSessionController sessionController, float textTimeoutMultiplier)
        {
            SessionController = sessionController;
            TextTimeoutMultiplier = textTimeoutMultiplier;
        }

        public void StartSession()
        {
            // Subscribe messages so they arrive in the background while displaying stuff
            SessionController.MessagesAdded += OnMessagesAdded;

            // Initialize chat event
            InitViewModels(null);

            // Check if there are already messages from a completed session and add them without any animation
            if (SessionController.Messages != null && SessionController.Messages.Count > 2)
            {
                AddMessages(SessionController.Messages);
                var mostRecentMessage = SessionController.Messages[SessionController.Messages.Count - 1]; 

                // Show buttons when a question needs answers (also when all responses are disabled)
                if (SessionController.CompletedSessionLoaded == true || !mostRecentMessage.NeedsResponse)
                {
                    InputMessage = null;
                }
                else
                {
                    InputMessage = mostRecentMessage;
                }
            }
            else
            {
                // This path runs with the current message list as the first batch, paced like any
                // later batch.
                OnMessagesAdded(SessionController.Messages);
            }
        }
        /// <summary>
        /// Runs on each batch; a batch that arrives while an earlier one is still being paced
        /// interleaves with it, because nothing awaits the earlier call.
        /// </summary>
        private async void OnMessagesAdded(IList<UserMessageModel> messages)
        {
            CacheImages(messages);

            // For each message:
            // Add it with some delay to simulate chat feeling
            int i = 0;
            foreach (var message in messages)
            {
                bool isLastMessageAdded = i == messages.Count - 1;

                // Doing "await Task.Delay" in this for loop means they get executed sequentially
                if (i > 0)
                {
                    // The pause before each message grows with the previous message's length,
                    // imitating time to read it.
                    await DelayNextMessage(messages[i-1].Text.Length, MaxMessageTimeout);
                }
                else
                {
                    // The first message of a batch usually follows a user answer, so its wait is
                    // capped much lower.
                    await DelayNextMessage(messages[i].Text.Length, MaxMessageTimeoutAfterResponse);
                }

                AddMessage(message);

                if (message.NeedsResponse)
                {
                    // Show buttons when a question needs answers
                    InputMessage = message;
                }
                else if (isLastMessageAdded)
                {
                    // Hide buttons when there's an ending message
                    InputMessage = null;
                }
                else
                {
                    // Between messages that need no answer, a loading indicator is scheduled in
                    // case the next one is slow.
                    AddLoadingIndicator();
                }

                i++;
            }
        }

        private void CacheImages(IEnumerable<UserMessageModel> messages)
        {
            if (messages != null && messages.Any())
            {
                foreach (var message in messages)
                {
                    if (message != null)
                    {
                        if (message.Media?.ThumbnailUrl != null)
                        {
                            ImageService.Instance.LoadUrl(message.Media.ThumbnailUrl).Preload();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the loading indicator timeout. If text timeout multiplier (X) is less than 1, use that. If text timeout multiplier is higher than 1, this function won't go above the max multiplier.;
        /// </summary>
        private int GetLoadingIndicatorTimeout()
        {
            // Reads the user's stored multiplier rather than the one passed in, and never
            // lengthens the delay beyond the base 300 ms.
            return (int)(ShowLoadingTimeout * Math.Min(App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier, 1));
        }

        private async Task DelayNextMessage(int prevMessageLength, int maxDelay)
        {
            // A multiplier below 1 shortens the base pause but one above 1 does not lengthen it.
            // Example with multiplier 2 and 40 letters: 500 + 40*30*2 = 2900 ms.
            int delayBetweenMessages = (int)(AddMessageTimeout * Math.Min(TextTimeoutMultiplier, 1));
            // The per-letter part scales fully with the multiplier, so large values rely on the
            // cap below.
            delayBetweenMessages += (int)((prevMessageLength * MessageTimeoutPerLetter) * TextTimeoutMultiplier);
            Console.WriteLine("Message timeout: " + delayBetweenMessages);
            if (delayBetweenMessages > maxDelay)
            {
                delayBetweenMessages = maxDelay;
            }

            await Task.Delay(delayBetweenMessages);
        }

        private void InitViewModels(IList<UserMessageModel>? messages)
        {
            // Always replaces the collection, so any bound view must pick up the new instance.
            MessageViewModels = new ObservableCollection<ChatViewModel>();

            if (messages != null)
            {
                foreach (var message in messages)
                {
                    AddMessage(message);
                }
            }
        }

        private void AddMessages(IList<UserMessageModel> messages)
        {
            CacheImages(messages);

            InitViewModels(messages);
        }

        private void AddMessage(UserMessageModel message)
        {
            ChatMessageViewModel messageViewModel;

            // The message type decides the view model; results take precedence over media.
            if (message.Type == "madrs-results")
            {
                messageViewModel = new ChatMadrsResultsMessageViewModel();
            }
            else if (message.Media != null)
            {
                messageViewModel = new ChatMediaMessageViewModel();
            }
            else
            {
                messageViewModel = new ChatMessageViewModel();
            }

            messageViewModel.Message = message;

            // Add the question
            try
            {
                AddMessageViewModel(messageViewModel);

                // An already answered message is followed directly by its response bubble.
                if (message.HasResponse)
                {
                    AddResponse(message);
                }
            } catch (InvalidOperationException e)
            {
                // Failures from changing the collection are recorded and the message is dropped
                // instead of crashing the chat.
                Crashes.TrackError(e);
            }
        }

        public void AddResponse(UserMessageModel message)
        {
            ChatResponseViewModel responseViewModel = message.ResponseType == "image" ? new ChatMediaResponseViewModel() : new ChatResponseViewModel();

            // Add the response
            responseViewModel.Message = message;

            AddMessageViewModel(responseViewModel);
        }

        private void AddMessageViewModel(ChatMessageViewModel messageViewModel)
        {
            if (MessageViewModels.Count > 0)
            {
                var mostRecentMessageViewModel = MessageViewModels[MessageViewModels.Count - 1];

                if (mostRecentMessageViewModel is ChatLoadingViewModel)
                {
                    // If having a loading view model should be shown before a message, replace it instead of adding
                    MessageViewModels[MessageViewModels.Count - 1] = messageViewModel;
                    return;
                }
            }
           
            // If mostRecentMessageViewModel isn't found or ChatLoadingViewModel, add the message normally
            MessageViewModels.Add(messageViewModel);
        }

        public void AddLoadingIndicator()
        {
            // Show loading indicator after some time if the next message hasn't arrived
            var mostRecentMessageViewModel = MessageViewModels[MessageViewModels.Count - 1];

            // Don't show it if there's already a loading indicator
            if (!(mostRecentMessageViewModel is ChatLoadingViewModel))
            {
                // The timer fires on a background thread, so the collection, which the list and
                // the pacing use on the main thread, is read and changed on the main thread.
                System.Reactive.Linq.Observable.Timer(TimeSpan.FromMilliseconds(GetLoadingIndicatorTimeout())).Subscribe(_ => MainThread.BeginInvokeOnMainThread(() =>
                {
                    // If the most recent message is still the same (no results arrived) => show loading indicator 
                    if (mostRecentMessageViewModel == MessageViewModels[MessageViewModels.Count - 1])
                    {
                        MessageViewModels.Add(new ChatLoadingViewModel());
                    }
                }));
            }
        }

        public void AddRetryMessage(UserMessageModel originalMessage)
        {
            var message = new ChatRetryMessageViewModel
            {
                Message = originalMessage
            };

            AddMessageViewModel(message);
        }
    }
}
