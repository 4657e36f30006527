/*
 * Runs the chat screen of a treatment session. It shows the message list, swaps in a new input
 * control whenever the view model asks for a response, and forwards each response to the session
 * controller. It also mirrors session state and headset stimulation status in the toolbar and in
 * overlay sub views. The constructor wires handlers on the headset, view model, session, sub view
 * container and toolbar. Session state changes ramp the headset up or down or close the page.
 * Headset status changes pick the ramping, paused or finished sub view. The screen is kept on from
 * construction until CloseSession runs.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using ValbeVel.Localization;
namespace Flow.Forms
{
    public partial class ChatSessionPage : BasePage
    {
        /// <summary>
        /// Owns MessageViewModels, which backs the list. Its InputMessageChanged event decides
        /// which input control is shown.
        /// </summary>
        readonly SessionChatViewModel sessionViewModel;
        /// <summary>
        /// Assigned once in the constructor from the session manager, after the view model has
        /// started its session.
        /// </summary>
        ValbeVel.TreatmentSessionController CurrentSession { get; }
        /// <summary>
        /// Captured from the app manager when the page is created. The page's headset handlers are
        /// removed only in DisconnectHeadset.
        /// </summary>
        ValbeVel.BaseHeadset headset = App.AppManager.Headset;
        Views.ChatMenu chatMenu;
        /// <summary>
        /// The input control for the message awaiting a response. It is null until the first such
        /// message, and a new control replaces it for each later one.
        /// </summary>
        BaseChatInputView currentInputView;

        public ChatSessionPage()
        {
            InitializeComponent();
            // The navigation bar is hidden because the page uses its own Toolbar for title, menu
            // and back actions.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false); 
            //Set stimulation mode
            if (App.AppManager.UserManager.CurrentUser.ShouldStimulate)
            {
                // The stimulation mode is only set when the user should stimulate. Otherwise the
                // headset keeps whatever mode it already had.
                headset.StimulationMode = App.AppManager.UserManager.CurrentUser.GetHeadsetStimulationMode();
            }
            // These two subscriptions are removed in DisconnectHeadset.
            headset.StimulationStatusChanged += OnHeadsetStimulationStatusChanged;
            headset.Disconnected += OnHeadsetDisconnected;

            //Setup Viewmodels
            sessionViewModel = new SessionChatViewModel(App.AppManager.SessionManager.CurrentSession, App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier);
            // Subscribing before StartSession means an input request raised while the session
            // starts still reaches the handler.
            sessionViewModel.InputMessageChanged += SessionViewModel_InputMessageChanged;
            sessionViewModel.StartSession();
            // Any change to the message list, whether an add or a remove, scrolls the list to its
            // last item.
            sessionViewModel.MessageViewModels.CollectionChanged += (sender, e) => ScrollToBottom();

            //Setup checking of finished session
            CurrentSession = App.AppManager.SessionManager.CurrentSession;
            CurrentSession.StateChanged += CurrentSession_StateChanged;
            CurrentSession.StimulationTimer.Elapsed += CurrentSession_SessionTimerTick;
            CurrentSession.ActivitiesUpdated += CurrentSession_ActivitiesUpdated;

            //Setup subview container
            SubViewContainer.CurrentSubViewChanged += (BaseChatSubView subView) =>
            {
                // A null sub view means the overlay was dismissed. The input is re-enabled only if
                // its message is still unanswered, so an input answered through an external
                // activity stays disabled.
                if(subView == null && currentInputView != null)
                {
                    currentInputView.IsInputEnabled = !currentInputView.Message.HasResponse;
                }
                // The toolbar back button shows only while a sub view is open and that sub view
                // asks for it.
                Toolbar.ShowBackButton(subView != null && subView.ShowToolbarBackButton);
            };

            //Setup chat lists
            SetupChatList();

            //Setup chat menu
            SetupChatMenu();

            //Setup Toolbar
            SetupToolbar();

            // This is turned back off in CloseSession.
            DeviceDisplay.KeepScreenOn = true;
        }

        private void SetupChatMenu()
        {
            // The menu starts hidden and lives inside SubViewContainer, so it overlays the chat.
            // ChatMenuButtonClicked toggles it.
            this.chatMenu = new Views.ChatMenu() { IsVisible = false, SessionChat = this.sessionViewModel };
            chatMenu.EndSessionClicked += ChatMenu_EndSessionClicked;
            chatMenu.AddToParent(SubViewContainer);
        }

        private void SetupChatList()
        {
            ChatListView.ItemsSource = sessionViewModel.MessageViewModels;
            ChatListView.ItemTemplate = new ChatMessageTemplateSelector();
            ChatListView.HasUnevenRows = true;
            // With selection off, taps still raise ItemTapped but leave no selected row behind.
            ChatListView.SelectionMode = ListViewSelectionMode.None;
            ChatListView.ItemTapped += ChatListView_ItemTapped;
            ChatListView.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
            // Turns off iOS row insert and delete animations for this list.
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.ListView.SetRowAnimationsEnabled(ChatListView.On<Xamarin.Forms.PlatformConfiguration.iOS>(), false);
        }

        private void SetupToolbar()
        {
            Toolbar.ChatMenuButtonClicked += ChatMenuButtonClicked;
            Toolbar.StimulationPauseButtonClicked += StimulationPauseButtonClicked;
            Toolbar.BackButtonClicked += BackButtonClicked;
            // The initial title is the session title. CurrentSession_ActivitiesUpdated replaces it
            // once a display activity exists.
            Toolbar.UpdateTitle(CurrentSession.UserSession.Session.Title);
        }

        private void BackButtonClicked(object sender, System.EventArgs e)
        {
            SubViewContainer?.DismissCurrentSubView(SubViewTransition.Slide);
        }

        private async void ChatListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Only messages with tappable media react. Taps on any other item do nothing.
            if (e.Item is ValbeVel.ChatMessageViewModel chatMessageViewModel &&
                chatMessageViewModel.Media != null &&
                chatMessageViewModel.Media.IsTappable)
            {
                // The media provider string picks the action. Any other provider throws
                // NotSupportedException from this async void handler, so no caller receives it.
                switch (chatMessageViewModel.Media.Provider)
                {
                    case "youtube":
                        {
                            await ShowYouTubeVideo(chatMessageViewModel);
                            break;
                        }
                    case "link":
                        {
                            // ProviderId is used as a complete URI here. The Uri constructor
                            // throws if the string is not one.
                            Device.OpenUri(new System.Uri(chatMessageViewModel.Media.ProviderId));
                            break;
                        }
                    case "image-store":
                        {
                            await SubViewContainer.PresentSubView(new Views.ChatSubViews.ImageViewSubView(chatMessageViewModel.Media.Url), null, SubViewTransition.Slide);
                            break;
                        }
                    default:
                        {
                            throw new System.NotSupportedException("Item does not perform any action when it is clicked.");
                        }
                }
            }
        }

        private async void InputView_NeededHeightChanged(double neededHeight)
        {
            // Heights are compared at one decimal, so tiny differences do not start an animation.
            // For example, a current 120.0 and a needed 120.04 both round to 120.0, and nothing
            // happens.
            var currentHeight = Math.Round(InputViewContainer.Height, 1);
            if (!Math.Round(neededHeight, 1).Equals(currentHeight)) 
            {
                // Row 1 of the ChatSubView grid holds the input area. Its absolute height is
                // animated from its present value to the needed height.
                var inputRow = ChatSubView.RowDefinitions[1];
                var inputAnimation = new Animation(delegate (double d) { inputRow.Height = new GridLength(d, GridUnitType.Absolute); }, inputRow.Height.Value, neededHeight);
                try
                {
                    System.Console.WriteLine("NeededHeightChanged animation start " + currentHeight.ToString() + "->" + (neededHeight).ToString());
                    // The animation ticks every 25 ms for 200 ms. When it finishes, the list
                    // scrolls to the bottom so the last message stays visible after the list area
                    // shrinks.
                    inputAnimation.Commit(InputViewContainer, "InputViewAnimation", 25, 200, Easing.SinOut, (d, b) =>
                    {
                        System.Console.WriteLine("NeededHeightChanged animation finished " + currentHeight.ToString() + "->" + (neededHeight).ToString() + " " + (InputViewContainer.Height).ToString());
                        ScrollToBottom();
                    });
                }
                catch (Exception ex)
                {
                    // A failure while starting the animation is reported to App Center with both
                    // heights, and the row keeps its old height.
                    Crashes.TrackError(ex, new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "InputView current height", currentHeight.ToString() },
                        { "InputView needed height", neededHeight.ToString() }
                    });
                }
            }
        }

        private async void SessionViewModel_InputMessageChanged(ValbeVel.UserMessageModel message)
        {
            // A null message, a message needing no response or an already answered one leaves the
            // current input in place.
            if ((message?.NeedsResponse ?? false) && !message.HasResponse) 
            {
                if (currentInputView != null)
                {
                    // The old control is unhooked first, so it can no longer resize the row or
                    // send a selection.
                    currentInputView.NeededHeightChanged -= InputView_NeededHeightChanged;
                    currentInputView.OptionSelected -= OnOptionSelected;
                }
                var prevInputView = currentInputView;
                // The response type picks the control. Any unlisted type gets the single option
                // control.
                switch (message.ResponseType)
                {
                    case "free-text":
                        currentInputView = new FreeTextChatInputView();
                        break;
                    case "multiple-choice":
                        currentInputView = new MultipleOptionsChatInputView();
                        break;
                    case "image":
                        currentInputView = new Views.ChatInputViews.SingleImageChatInputView();
                        break;
                    case "datetime":
                        currentInputView = new DateTimeChatInputView();
                        break;
                    default:
                        currentInputView = new SingleOptionChatInputView();
                        break;
                }
                currentInputView.NeededHeightChanged += InputView_NeededHeightChanged;
                currentInputView.OptionSelected += OnOptionSelected;
                // The message is assigned before the control is shown, so it is fully set up when
                // it fades in.
                currentInputView.Message = message;
                currentInputView.IsInputEnabled = true;
                currentInputView.VerticalOptions = LayoutOptions.StartAndExpand;
                currentInputView.Opacity = 0;
                // The new control goes into the same cell, on top of the old one. The old control
                // stays until the 100 ms fade-in and OnAppeared have finished, and is then
                // removed.
                InputViewContainerLayout.Children.Add(currentInputView, 0, 0);
                await currentInputView.FadeTo(1, 100, Easing.Linear);
                currentInputView.OnAppeared();
                if (prevInputView != null)
                {
                    InputViewContainerLayout.Children.Remove(prevInputView);
                }
            }
        }

        async void ScrollToBottom(bool animate = true)
        {
            // An empty list returns early; otherwise the Count - 1 index below would be -1.
            if (sessionViewModel.MessageViewModels.Count > 0)
            {
                // After a 10 ms wait, the last item is read on the main thread. It is therefore
                // whatever is last at that moment, not at the time of the call.
                await Task.Delay(10);
                Device.BeginInvokeOnMainThread(() =>
                {
                    var lastItem = this.sessionViewModel.MessageViewModels[this.sessionViewModel.MessageViewModels.Count - 1];
                    ChatListView.ScrollTo(lastItem, ScrollToPosition.MakeVisible, animate);
                });
            }
        }

        /// <summary>
        /// Builds a callback that records the answer, posts it and turns API failures into a retry
        /// message. The callback runs at once for inline answers, or later from an external
        /// activity or sub view.
        /// </summary>
        async void OnOptionSelected(System.Collections.Generic.IList<ValbeVel.MessageResponseOptionModel> responseOptions, object responseValue, ValbeVel.UserMessageModel message)
        {
            var currentMessage = message;
            System.Action<object> responseCallback = async delegate (object callbackResponseValue)
            {
                // The options come from this call, but the value comes from the callback argument,
                // so a sub view can supply its own result.
                currentMessage.SelectedOptions = responseOptions;
                currentMessage.ResponseValue = callbackResponseValue;
                sessionViewModel.AddResponse(currentMessage);
                // The answer and a loading indicator are added to the chat before the controller
                // call is awaited.
                sessionViewModel.AddLoadingIndicator();
                try
                {
                    // When this message is an error message, RetryMessage points at the original.
                    // The original is sent again and marked responded, and the error message is
                    // marked responded too.
                    if (currentMessage.RetryMessage != null)
                    {
                        await sessionViewModel.SessionController.RespondToMessage(currentMessage.RetryMessage);
                        currentMessage.RetryMessage.HasResponded = true;
                    } 
                    else 
                    {
                        await sessionViewModel.SessionController.RespondToMessage(currentMessage);
                    }
                    currentMessage.HasResponded = true;
                }
                catch (ValbeVel.ApiClientException e)
                {
                    // The error message uses default-options with one primary option and keeps a
                    // link to the failed message. Choosing that option runs this method again
                    // through the retry path.
                    var errorMessage = new ValbeVel.UserMessageModel
                    {
                        Text = e is ValbeVel.NetworkException ? Lang.ChatNetworkError_message : Lang.ChatRequestError_message,
                        ResponseType = "default-options",
                        Options = new System.Collections.Generic.List<ValbeVel.MessageResponseOptionModel> { new ValbeVel.MessageResponseOptionModel { text = Lang.ChatNetworkError_response, primary = true } },
                        RetryMessage = currentMessage
                    };
                    // This overrides the initializer so repeated failures keep pointing at the
                    // first original. For example, A fails and gives E1 with retry A; E1 then
                    // fails, and E2 gets retry A, not E1.
                    errorMessage.RetryMessage = currentMessage.RetryMessage ?? currentMessage;
                    sessionViewModel.SessionController.AddMessages(new System.Collections.Generic.List<ValbeVel.UserMessageModel>() { errorMessage });
                }
            };
            // The external path is taken only when there is exactly one option and it starts
            // something external. Every other case answers inline at the end.
            if (responseOptions != null && responseOptions.Count == 1 &&
                    responseOptions[0].StartExternal)
            {
                // On Android a video opens in a YouTube activity, and the answer is sent only if
                // that call returns true. The input is re-enabled either way.
                if (currentMessage.Media != null && currentMessage.Media.IsVideo && Device.RuntimePlatform == Device.Android)
                {
                    if (await App.Instance.ShowYouTubeActivity(currentMessage.Media.ProviderId))
                    {
                        responseCallback(null);
                    }
                    currentInputView.IsInputEnabled = true;
                }
                else
                {
                    BaseChatSubView subView;
                    // On iOS the same video plays in a sub view instead.
                    if (currentMessage.Media != null && currentMessage.Media.IsVideo && Device.RuntimePlatform == Device.iOS)
                    {
                        subView = new VideoChatSubView(currentMessage.Media.ProviderId);
                    }
                    else
                    {
                        // The activity type picks the sub view. game-nback, timed and any unknown
                        // type all get NotImplementedChatSubView.
                        switch (currentMessage.ActivityType)
                        {
                            case "game-nback":
                            case "timed":
                                {
                                    subView = new NotImplementedChatSubView();
                                    break;
                                }
                            case "madrs":
                                {
                                    // ActivityState must be a MadrsActivityStateModel here, or the
                                    // cast throws InvalidCastException.
                                    subView = CreateMadrsViewController((ValbeVel.MadrsActivityStateModel)currentMessage.ActivityState);
                                    break;
                                }
                            case "start-stimulation":
                            case "tingle":
                                {
                                    // Both types use the prepare headset view. Only
                                    // start-stimulation also starts stimulation.
                                    bool onlyTingle = currentMessage.ActivityType == "tingle";
                                    subView = new Views.ChatSubViews.PrepareHeadsetChatSubView() { OnlyTingle = onlyTingle };
                                    if (!onlyTingle)
                                    {
                                        // The sub view's result must be a
                                        // ConnectHeadsetResponseValueModel. Stimulation starts
                                        // only when it reports Connected.
                                        System.Action<object> startStimulationCallback = delegate (object subViewResponseValue)
                                        {
                                            if (((ValbeVel.ConnectHeadsetResponseValueModel)subViewResponseValue).Connected)
                                            {
                                                App.AppManager.SessionManager.CurrentSession.StartStimulation();
                                            }
                                        };
                                        // Delegate addition builds a multicast callback that
                                        // invokes the stimulation start before the usual response
                                        // handling, with the same value.
                                        responseCallback = startStimulationCallback + responseCallback;
                                    }
                                    break;
                                }
                            default:
                                {
                                    subView = new NotImplementedChatSubView();
                                    break;
                                }
                        }
                    }
                    if (subView != null)
                    {
                        // The container gets the callback. The answer is sent only when that
                        // callback is invoked.
                        await SubViewContainer.PresentSubView(subView, responseCallback, SubViewTransition.Slide); 
                    }
                    else
                    {
                        throw new System.Exception("Got no sub view !!!");
                    }
                }
            }
            else
            {
                // Inline answers are sent straight away with the value the input control reported.
                responseCallback(responseValue);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true means the platform back action never pops this page. An open sub view
            // is dismissed only if it allows it.
            if (SubViewContainer.CurrentSubView != null)
            {
                if (SubViewContainer.CurrentSubView.AllowNativeBackButton)
                {
                    SubViewContainer.DismissCurrentSubView(SubViewTransition.Slide);
                }
            }
            else if (!CurrentSession.IsStimulating())
            {
                ChatMenu_EndSessionClicked();
            }
            return true;
        }

        static BaseChatSubView CreateMadrsViewController(ValbeVel.MadrsActivityStateModel madrsActivityState)
           => new Views.ChatSubViews.Madrs.MadrsChatSubView(madrsActivityState.QuestionTexts, new ValbeVel.MadrsResultModel(), 0);


        async void ChatMenuButtonClicked(object sender, System.EventArgs e)
        {
            if (chatMenu.IsVisible)
            {
                await chatMenu.Hide();
            }
            else
            {
                await chatMenu.Show();
            }
        }

        void StimulationPauseButtonClicked(object sender, System.EventArgs e)
        {
            // Only the session state is changed here. The headset ramps in response through
            // CurrentSession_StateChanged.
            if (CurrentSession.IsStimulating())
            {
                CurrentSession.PauseStimulation();
            }
            else
            {
                CurrentSession.StartStimulation();
            }
        }

        /**
         * The State of CurrentSession (App.AppManager.SessionManager.CurrentSession) has Changed
         */
        public async void CurrentSession_StateChanged(ValbeVel.TreatmentSessionControllerState state)
        {
            // Each state maps to a headset action or a page flow. States not listed fall through,
            // but the toolbar is still refreshed afterwards.
            switch (state)
            {
                case ValbeVel.TreatmentSessionControllerState.StimulationPaused:
                    await headset.RampDown();
                    break;
                case ValbeVel.TreatmentSessionControllerState.Stimulating:
                    try {
                        await headset.RampUp(false);
                    } catch (Exception e) {
                        // happens if ramp up can't be started (eg stimulation is
                        // already in progress) so just ignore and log it
                        Console.WriteLine(e.Message);
                    }
                    break;
                case ValbeVel.TreatmentSessionControllerState.Finished:
                    {
                        await OnSessionFinished();
                        break;
                    }
                case ValbeVel.TreatmentSessionControllerState.Stopped:
                    {
                        // OnSessionStopped is async void and not awaited, so the toolbar update
                        // below runs while closing is still in progress.
                        OnSessionStopped();
                        break;
                    }
                case ValbeVel.TreatmentSessionControllerState.DialogueContinued:
                    {
                        await OnSessionContinueDialog();
                        break;
                    }
                case ValbeVel.TreatmentSessionControllerState.DialogueEnded:
                    {
                        await OnSessionDialogEnded();
                        break;
                    }
            }
            Toolbar.UpdateToolbarState(CurrentSession, headset);
        }

        async void OnSessionStopped()
        {
            await CloseSession();
        }

        async Task OnSessionFinished()
        {
            // If the headset is still stimulating, it is ramped down and the pause button hidden.
            // The finished view can then come from OnHeadsetStimulationStatusChanged once the
            // headset reports it is no longer stimulating.
            if (headset.IsConnected && headset.IsStimulating())
            {
                await headset.RampDown();
                Toolbar.UpdateToolbarState(CurrentSession, headset);
                Toolbar.SetPauseButtonVisibility(false);
            }
            else
            {
                // Otherwise the finished view appears after a one second wait.
                await Task.Delay(TimeSpan.FromSeconds(1.0));
                
                await SubViewContainer.PresentSubView(new FinishedSessionChatSubView(false), null, SubViewTransition.Slide);
            }
        }

        async Task OnSessionContinueDialog()
        {
            // Continuing the dialogue drops the headset and its page handlers and closes all
            // overlays, so the chat goes on without headset events.
            DisconnectHeadset();
            await SubViewContainer.DismissAllSubViews(SubViewTransition.Slide);

        }

        async Task OnSessionDialogEnded()
        {
            //current dialog (ex free text input) is ended, close session

            await Alert.Show(this, Lang.ChatSessionPage_OnSessionDialogEnded_Session_finished, Lang.ChatSessionPage_OnSessionDialogEnded_Good_job, Lang.ChatSessionPage_OnSessionDialogEnded_OK, null);
            await CloseSession();
        }

        internal async Task CloseSession()
        {
            // Local resources are released first: pause button, sub views, headset, the current
            // session and the keep-screen-on flag. Then the page navigates to the overview and
            // finally unhooks the toolbar.
            Toolbar.EnablePauseButton(false);
            SubViewContainer.CleanUpSubViews();
            DisconnectHeadset();
            App.AppManager.SessionManager.ClearCurrentSession();
            DeviceDisplay.KeepScreenOn = false;
            // Without a page controller there is no navigation, but the toolbar handlers are still
            // removed.
            if (App.PageController != null) { await App.PageController.ShowOverview(); }
            Toolbar.ChatMenuButtonClicked -= ChatMenuButtonClicked;
            Toolbar.StimulationPauseButtonClicked -= StimulationPauseButtonClicked;
            Toolbar.BackButtonClicked -= BackButtonClicked;
        }

        void DisconnectHeadset()
        {
            // The handlers are removed before disconnecting, so a Disconnected or status event
            // raised by the disconnect reaches no handler on this page.
            headset.Disconnected -= OnHeadsetDisconnected;
            headset.StimulationStatusChanged -= OnHeadsetStimulationStatusChanged;
            headset.Disconnect();
        }

        /// <summary>
        /// An already-completed session is closed directly. Otherwise the session is stopped only
        /// after the user confirms, and the page itself is closed through the Stopped state change.
        /// </summary>
        async void ChatMenu_EndSessionClicked()
        {
            if (CurrentSession.CompletedSessionLoaded)
            {
                await CloseSession();
            }
            else
            {
                if (await ConfirmCloseSession())
                {
                    await CurrentSession.Stop();
                }
            }
        }

        async Task<bool> ConfirmCloseSession()
        {
            // Stays false when stimulation is running. In that case the session is only paused
            // with no dialog, and the user must ask again to end it.
            bool wasConfirmed = false;

            if (CurrentSession.HasStartedStimulation)
            {
                if (CurrentSession.IsStimulating())
                {
                    CurrentSession.PauseStimulation();
                }
                else if ((CurrentSession.IsContinueDialogue()))
                {
                    wasConfirmed = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(message: Lang.EndSessionAlert_Session_completed, title: Lang.EndSessionAlert_title, okText: Lang.EndSessionAlert_OK, cancelText: Lang.EndSessionAlert_ContinueButton_title);
                }
                else
                {
                    wasConfirmed = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(message: Lang.EndSessionAlert_text, title: Lang.EndSessionAlert_title, okText: Lang.EndSessionAlert_EndButton_title, cancelText: Lang.EndSessionAlert_ContinueButton_title);
                }
            }
            else
            {
                // Before any stimulation, the resumable text is shown.
                wasConfirmed = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(message: Lang.EndSessionAlert_resumable_text, title: Lang.EndSessionAlert_title, okText: Lang.EndSessionAlert_EndButton_title, cancelText: Lang.EndSessionAlert_ContinueButton_title);
            }
            return wasConfirmed;
        }
        /**
        * When current session updates activities.
        */
        private void CurrentSession_ActivitiesUpdated(System.Collections.Generic.IList<ValbeVel.ActivityModel> activities)
        {
            // If no display activity exists, the previous title is kept.
            ValbeVel.ActivityModel currentActivity = CurrentSession.GetCurrentDisplayActivity();
            if (currentActivity != null)
            {
                Toolbar.UpdateTitle(currentActivity.Title);
            }
        }

        /// <summary>
        /// Updates the time on the progress timer.
        /// </summary>
        void CurrentSession_SessionTimerTick(object sender, System.EventArgs e)
        {
            // This handler runs from the timer's event, so the toolbar and menu updates are posted
            // to the main thread.
            Device.BeginInvokeOnMainThread(delegate ()
            {
                Toolbar.UpdateProgress(CurrentSession.PercentDone);
                chatMenu.StimulationTimeLeft = App.AppManager.SessionManager.CurrentSession.SecondsLeft;
            });
        }

        /** 
		* The stimstatus of the Headset is changed
		* Then do according actions.
		* For example if on, show stimulating screen etc.
		*/
        public async void OnHeadsetStimulationStatusChanged(ValbeVel.HeadsetStimulationStatus status)
        {
            // Status changes while tingling are ignored entirely, including the toolbar refresh at
            // the end.
            if(headset.IsTingling) {
                return;
            }
            // Quick ramp down, ramp up and ramp down all show the ramping sub view for that
            // status.
            if (status == ValbeVel.HeadsetStimulationStatus.QuickRampDown)
            {
                await this.SubViewContainer.ShowRampingSubView(status);
            }
            else if (status == ValbeVel.HeadsetStimulationStatus.RampUp || status == ValbeVel.HeadsetStimulationStatus.RampDown)
            {
                await this.SubViewContainer.ShowRampingSubView(status);
            }
            //Check if we should close screen because stimulation has begun!
            else if (status == ValbeVel.HeadsetStimulationStatus.CurrentHold)
            {
                // Once the current holds, a ramping or paused overlay is removed. The check
                // compares exact types, so subclasses would not match.
                if (this.SubViewContainer.CurrentSubView?.GetType() == typeof(RampingChatSubView) || this.SubViewContainer.CurrentSubView?.GetType() == typeof(PausedStimulationChatSubView))
                {
                    await this.SubViewContainer.DismissAllSubViews(SubViewTransition.Fade);
                }
            }
            else if (!headset.IsStimulating()) 
            { 
                if (CurrentSession.IsStimulating())
                {
                    CurrentSession.PauseStimulation();
                }
                if (CurrentSession.IsFinished())
                {
                    if (this.SubViewContainer.CurrentSubView?.GetType() != typeof(FinishedSessionChatSubView))
                    {
                        // The finished view receives whether the session still has messages to
                        // continue with.
                        var finishedSubView = new FinishedSessionChatSubView(CurrentSession.HasMoreMessages);
                        await SubViewContainer.PresentSubView(finishedSubView, null, SubViewTransition.Slide);
                    }

                }
                else if (CurrentSession.HasStartedStimulation)
                {
                    System.Type currentSubViewType = null;
                    if (this.SubViewContainer.CurrentSubView != null)
                    {
                        currentSubViewType = this.SubViewContainer.CurrentSubView.GetType();
                    }
                    // A paused view is not stacked on an existing paused view or on the prepare
                    // headset view.
                    if(currentSubViewType != typeof(PausedStimulationChatSubView) && currentSubViewType != typeof(Views.ChatSubViews.PrepareHeadsetChatSubView))
                    {
                        var pauseView = new PausedStimulationChatSubView();
                        await SubViewContainer.PresentSubView(pauseView, null, SubViewTransition.Slide);
                    }
                }

                // A fault also shows an alert for the headset's last error, after any sub view has
                // been presented.
                if (status == ValbeVel.HeadsetStimulationStatus.Fault)
                {
                    await ShowStimulationErrorAlert(headset.LastError);
                }
            }
            
            Toolbar.UpdateToolbarState(CurrentSession, headset);
        }

        protected async Task ShowStimulationErrorAlert(ValbeVel.HeadsetErrorCode errorCode)
        {
            // Three known codes get their own text. Any other code appends its enum name to a
            // generic headset error message.
            switch (errorCode)
            {
                case ValbeVel.HeadsetErrorCode.BatteryLow:
                    {
                        await Alert.Show(this, Lang.App_low_battery, Lang.PositionHeadsetScreen_Low_battery_message, Lang.Alert_close);
                        break;
                    }
                case ValbeVel.HeadsetErrorCode.NoEegSignal:
                    {
                        await Alert.Show(this, Lang.PositionHeadsetScreen_Head_connection_lost, Lang.PositionHeadsetScreen_Head_connection_lost_message, Lang.Alert_close);
                        break;
                    }
                case ValbeVel.HeadsetErrorCode.ChargerConnected:
                    {
                        await Alert.Show(this, Lang.PositionHeadsetScreen_Charger_connected, Lang.PositionHeadsetScreen_Charger_connected_message, Lang.Alert_close);
                        break;
                    }
                default:
                    {
                        await Alert.Show(this, Lang.App_Headset_error, Lang.PositionHeadsetScreen_Headset_error_message + errorCode.ToString(), Lang.Alert_close);
                        break;
                    }
            }
        }

        public void OnHeadsetDisconnected()
        {
            // A disconnect only pauses sessions that have started stimulation. Before that, it has
            // no effect here.
            if (CurrentSession.HasStartedStimulation)
            {
                CurrentSession.PauseStimulation();
            }
        }

        private async Task ShowYouTubeVideo(ValbeVel.ChatMessageViewModel chatMessageViewModel)
        {
            // Android uses a YouTube activity and iOS a video sub view. Other platforms do
            // nothing.
            if (Device.RuntimePlatform == Device.Android)
            {
                await App.Instance.ShowYouTubeActivity(chatMessageViewModel.Media.ProviderId);
            }
            //Fallback
            else if (Device.RuntimePlatform == Device.iOS)
            {
                await this.SubViewContainer.PresentSubView(new VideoChatSubView(chatMessageViewModel.Media.ProviderId), null, SubViewTransition.Slide);
            }

        }
    }
}
