/*
 * Drives program session 1 through the chat as its user would: it taps option bubbles, walks the
 * headset preparation carousel, connects through the modal, tingles and runs a stimulation, then
 * pauses, resumes, finishes or ends it. The helpers wait on the main thread through Phone. SubView
 * waits for the chat's current sub view to be of a type, Option waits for an enabled bubble,
 * ToConnect reaches the connect modal, and Prepare steps the carousel to the tingle view. Each
 * test signs in a new user, then checks the answers and statuses saved on the server, the
 * headset's state and the Mixpanel lines sent.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Instrumentation = Android.App.Instrumentation;
using Flow.Forms.Views.ChatSubViews;
using Newtonsoft.Json.Linq;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using ValbeVel;
using ValbeVel.Localization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    /// <summary>Session 1 (a tingle, then a stimulation) run from the overview with the app's
    /// MockHeadset, whose ramps take their real time; only the 30-minute countdown is shortened,
    /// through the stimulation timer's WaitTime.</summary>
    public class StimulationTests
    {
        [Fact]
        public async Task HeadsetIsPreparedConnectedAndTingled()
        {
            await SignIn("prepare@example.org");
            var chat = OpenSession(1);
            var headset = App.AppManager.Headset;
            var session = App.AppManager.SessionManager.CurrentSession;
            var permissions = CrossPermissions.Current;

            // Without location permission the connect modal cannot scan; Cancel answers with code 0.
            permissions.Statuses[Permission.LocationWhenInUse] = PermissionStatus.Denied;
            permissions.RequestAnswer = PermissionStatus.Denied;
            // The finally restores granted answers, so the later steps and tests are not left with
            // location denied.
            try
            {
                Tap(Option(chat, "Try the tingle"));
                var prepare = SubView<PrepareHeadsetChatSubView>(chat);
                // Next, then Back, returns the carousel to its first step, which ToConnect needs
                // because its two Next taps must land on index 2.
                TapEnabled(prepare, "NextButton");
                TapEnabled(prepare, "BackButton");
                // This cancelled modal gives the first of the two unconnected tingle answers that
                // are checked at the end.
                TapEnabled(ToConnect(prepare), "CancelButton");
            }
            finally
            {
                permissions.Statuses[Permission.LocationWhenInUse] = PermissionStatus.Granted;
                permissions.RequestAnswer = PermissionStatus.Granted;
            }

            // Cancelled while it connects, the modal closes and answers once: when the connect
            // ends, the preparation it came from stays where it was.
            Tap(Option(chat, "Try the tingle"));
            // The preparation view is kept so its carousel can be read once the late connect ends.
            var cancelled = SubView<PrepareHeadsetChatSubView>(chat);
            var modal = ToConnect(cancelled);
            // Waiting for the Connecting text makes the cancel land while the connection is still
            // in progress.
            Phone.Until(() => modal.FindByName<Label>("StatusLabel").Text == Lang.HeadsetConnectModal_Headset_PeripheralDiscovered_Connecting);
            TapEnabled(modal, "CancelButton");
            // The label still reaches Connected after the cancel, so the connect itself runs on
            // after the modal has answered.
            Phone.Until(() => modal.FindByName<Label>("StatusLabel").Text == Lang.HeadsetConnectModal_Headset_PeripheralDiscovered_Connected);
            // Index 2 is the connect step ToConnect stopped at; staying there shows the late
            // connect did not advance the preparation.
            Assert.Equal(2, Instrumentation.RunOnMainSync(() => cancelled.FindByName<VideoCarousel>("Carousel").SelectedIndex));
            Instrumentation.RunOnMainSync(headset.Disconnect); // switched off again

            // Asked again, the user connects, waits through the steps and sees the front camera.
            permissions.Statuses[Permission.Camera] = PermissionStatus.Unknown;
            permissions.Requested.Clear();
            Tap(Option(chat, "Try the tingle"));
            var tingle = Prepare(chat);
            Assert.Contains(Permission.Camera, permissions.Requested);
            Assert.Equal("1", Instrumentation.PreviewingCameraId);

            // A short tingle: ramped up while held, down when released, and logged.
            var tingleButton = Instrumentation.RunOnMainSync(() => (IButtonController)tingle.FindByName<LargeButton>("TingleButton").FindByName<Button>("InnerButton"));
            Instrumentation.RunOnMainSync(tingleButton.SendPressed);
            // The press time is kept to compute, below, when the ramp up's end falls due.
            var pressed = DateTime.Now;
            Phone.Until(() => headset.IsTingling && headset.StimulationStatus == HeadsetStimulationStatus.RampUp);
            Thread.Sleep(1000);
            Instrumentation.RunOnMainSync(tingleButton.SendReleased);
            // Within allows 20 s because the mock's ramp down takes its real time.
            Within(20, () => headset.StimulationStatus == HeadsetStimulationStatus.UserDetected);
            // The tracked TINGLE line must name the mock's serial number as its device.
            UntilOffMainThread(() => Mixpanel.MixpanelClient.Sent.Any(line => line.StartsWith("track TINGLE ") && line.Contains($"\"device\":\"{MockHeadset.DEVICE_SERIAL_NUMBER}\"")));
            // The ramp up's end, due 30 s after the press, does not start a stimulation of its own.
            Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, (pressed.AddSeconds(32) - DateTime.Now).TotalSeconds)));
            Assert.Equal(HeadsetStimulationStatus.UserDetected, headset.StimulationStatus);

            TapEnabled(tingle, "StartButton");
            // Option only waits for this bubble without tapping it; once it is shown, the tingle
            // step has answered and the server's copy can be read.
            Option(chat, "Start the stimulation");
            // Reads the session back from the server and keeps each tingle message's response
            // value as a JSON object.
            var answers = (await App.AppManager.MainApiClient.GetTreatmentSession(session.UserSession.Id, Tz)).messages
                .Where(m => m.ActivityType == "tingle").Select(m => (JObject)m._responseValue).ToList();
            // Three answers: the two cancelled connects, each with connected false and error code
            // 0, then the connected one with the mock's serial and 50 % battery.
            Assert.Equal(3, answers.Count);
            Assert.All(answers.Take(2), answer => Assert.Equal((false, 0), ((bool)answer["connected"], (int)answer["error_code"])));
            Assert.True((bool)answers[2]["connected"]);
            Assert.Equal(MockHeadset.DEVICE_SERIAL_NUMBER, (string)answers[2]["device_id"]);
            Assert.Equal(50, (int)answers[2]["battery_level"]);
            Assert.False(headset.IsConnected);
        }

        [Fact]
        public async Task StimulationPausesResumesAndFinishes()
        {
            await SignIn("stimulation@example.org");
            var chat = OpenSession(1);
            var headset = App.AppManager.Headset;
            var session = App.AppManager.SessionManager.CurrentSession;
            // The container holds the sub views and the menu; the toolbar holds the menu button,
            // the pause button and the progress bar.
            var container = SubViews(chat);
            var toolbar = Instrumentation.RunOnMainSync(() => chat.FindByName<Views.Toolbar>("Toolbar"));
            // Start on the tingle view passes the tingle; the stimulation option then walks the
            // preparation again, and its Start begins the stimulation.
            Tap(Option(chat, "Try the tingle"));
            TapEnabled(Prepare(chat), "StartButton");
            Tap(Option(chat, "Start the stimulation"));
            TapEnabled(Prepare(chat), "StartButton");

            Assert.True(SubView<RampingChatSubView>(chat).IsRampingUp);
            Assert.True(session.IsStimulating());
            // Waiting until at least 2 s have run gives the time left and the progress a value
            // below their starting ones before the menu is read.
            Phone.Until(() => session.SecondsLeft <= TreatmentSessionController.STIMULATION_LENGTH - 2);
            TapEnabled(toolbar, "ChatMenuButton");
            var menu = Instrumentation.RunOnMainSync(() => container.Children.OfType<Views.ChatMenu>().Single());
            var menuTimeLeft = Instrumentation.RunOnMainSync(() => menu.FindByName<Label>("TimeLeft"));
            // TimeLeft shows whole minutes and seconds of SecondsLeft: 1795 s left formats with 29
            // and 55. The progress bar must equal PercentDone exactly, and PercentDone must be
            // above 0.
            Phone.Until(() => menuTimeLeft.Text == string.Format(Lang.ChatMenu_StimulationTimeLeft, (int)(session.SecondsLeft / 60), (int)(session.SecondsLeft % 60))
                && toolbar.FindByName<ProgressBar>("StimulationTimeProgressBar").Progress == session.PercentDone && session.PercentDone > 0);
            // The menu's EmptySpace is tapped before the toolbar is used again.
            TapEnabled(menu, "EmptySpace");

            // The toolbar's pause ramps the headset down; the ramp down is logged and synced.
            TapEnabled(toolbar, "StimulationPauseButton");
            // The state changes at the tap, while Within gives the ramp down up to 20 s to bring
            // up the paused view with Resume enabled.
            Assert.Equal(TreatmentSessionControllerState.StimulationPaused, session.State);
            var paused = Within(20, () => container.CurrentSubView is PausedStimulationChatSubView && Enabled(container.CurrentSubView, "ResumeSessionButton"));
            UntilOffMainThread(() => Mixpanel.MixpanelClient.Sent.Any(line => line.StartsWith("track STIMULATION ") && line.Contains($"\"device\":\"{MockHeadset.DEVICE_SERIAL_NUMBER}\"")));
            // The loop ends once the server no longer allows a stimulation for the mock's device,
            // which is taken to mean the event has arrived; 50 tries, 100 ms apart, allow about 5
            // s.
            for (var tries = 0; await App.AppManager.MainApiClient.GetStimulationAllowed(MockHeadset.DEVICE_SERIAL_NUMBER, Tz); tries++)
            {
                Assert.True(tries < 50, "The stimulation event did not reach the server");
                await Task.Delay(100);
            }
            TapEnabled(paused, "ResumeSessionButton");
            // Resume ramps the headset up again, as the wait confirms.
            Phone.Until(() => session.IsStimulating() && headset.StimulationStatus == HeadsetStimulationStatus.RampUp);

            // A headset fault pauses with the alert for its error code.
            var dialogs = Instrumentation.Dialogs.Count;
            // The Fault status is written to the mock headset as if it came from the device.
            await headset.WriteStimulationStatus(HeadsetStimulationStatus.Fault);
            Phone.Until(() => Instrumentation.Dialogs.Skip(dialogs).Any(d => d.Title == Lang.App_Headset_error));
            Assert.Equal(TreatmentSessionControllerState.StimulationPaused, session.State);
            paused = Within(20, () => container.CurrentSubView is PausedStimulationChatSubView && Enabled(container.CurrentSubView, "ResumeSessionButton"));
            TapEnabled(paused, "ResumeSessionButton");
            Phone.Until(() => session.IsStimulating() && headset.StimulationStatus == HeadsetStimulationStatus.RampUp);

            // A lost headset pauses; the paused view offers Reconnect.
            Instrumentation.RunOnMainSync(headset.Disconnect);
            paused = SubView<PausedStimulationChatSubView>(chat);
            Assert.Equal(TreatmentSessionControllerState.StimulationPaused, session.State);
            // After a lost headset the Resume button reads Reconnect; tapping it reconnects, and
            // the button goes back to the plain Resume text, as the next wait checks.
            Phone.Until(() => paused.FindByName<LargeButton>("ResumeSessionButton").Text == Lang.PausedStimulationChatSubView_Reconnect);
            TapEnabled(paused, "ResumeSessionButton");
            paused = Within(20, () => container.CurrentSubView is PausedStimulationChatSubView && Enabled(container.CurrentSubView, "ResumeSessionButton")
                && container.CurrentSubView.FindByName<LargeButton>("ResumeSessionButton").Text == Lang.StoppedViewController_Resume);
            // A WaitTime of 1 shortens the countdown, so the stimulation reaches zero within the
            // 60 s wait below.
            session.StimulationTimer.WaitTime = 1;
            TapEnabled(paused, "ResumeSessionButton");

            // At zero the session finishes, the headset ramps down and "finished" is saved.
            Within(60, () => container.CurrentSubView is FinishedSessionChatSubView);
            Assert.False(headset.IsStimulating());
            Assert.Equal("finished", session.UserSession.Status);

            // Close ends the session: to the overview, headset released, screen no longer kept on.
            TapEnabled(container.CurrentSubView, "CloseSessionButton");
            Shows<OverviewRootPage>();
            Assert.Null(App.AppManager.SessionManager.CurrentSession);
            Assert.False(headset.IsConnected);
            Assert.False(DeviceDisplay.KeepScreenOn);
        }

        [Fact]
        public async Task SessionIsEndedOrContinuedToItsEnd()
        {
            await SignIn("end@example.org");
            var chat = OpenSession(1);
            var session = App.AppManager.SessionManager.CurrentSession;
            var container = SubViews(chat);
            var toolbar = Instrumentation.RunOnMainSync(() => chat.FindByName<Views.Toolbar>("Toolbar"));
            Tap(Option(chat, "Try the tingle"));
            TapEnabled(Prepare(chat), "StartButton");
            Tap(Option(chat, "Start the stimulation"));
            TapEnabled(Prepare(chat), "StartButton");
            // No sub view is shown once the ramp up ends, which leaves the chat with the
            // stimulation running.
            Within(15, () => container.CurrentSubView == null);

            // While stimulating, back is refused and End session only pauses, with no question.
            var asked = Acr.UserDialogs.UserDialogs.Instance.Shown.Count;
            // Back while stimulating must leave the state unchanged.
            Instrumentation.PressBack();
            Assert.Equal(TreatmentSessionControllerState.Stimulating, session.State);
            TapEnabled(toolbar, "ChatMenuButton");
            TapEnabled(container.Children.OfType<Views.ChatMenu>().Single(), "EndSessionButton");
            Phone.Until(() => session.State == TreatmentSessionControllerState.StimulationPaused);
            Assert.Equal(asked, Acr.UserDialogs.UserDialogs.Instance.Shown.Count);
            var paused = Within(20, () => container.CurrentSubView is PausedStimulationChatSubView && Enabled(container.CurrentSubView, "ResumeSessionButton"));
            // The shortened timer lets the resumed stimulation finish within the 60 s wait.
            session.StimulationTimer.WaitTime = 1;
            TapEnabled(paused, "ResumeSessionButton");

            // Finished: Continue goes on with the dialogue, and its end returns to the overview.
            var finished = Within(60, () => container.CurrentSubView is FinishedSessionChatSubView);
            TapEnabled(finished, "ContinueButton");
            // After Continue the sub view clears, and the dialogue goes on to offer the Good
            // option.
            Phone.Until(() => container.CurrentSubView == null);
            Tap(Option(chat, "Good"));
            // The dialogue's end shows the session-finished dialog and returns to the overview.
            Within(15, () => Phone.ShownPage() is OverviewRootPage);
            Assert.Contains(Instrumentation.Dialogs, d => d.Title == Lang.ChatSessionPage_OnSessionDialogEnded_Session_finished);
            Assert.Null(App.AppManager.SessionManager.CurrentSession);

            // The next session is ended from the menu: asked, "stopped" saved, back to the overview.
            chat = OpenSession(2);
            session = App.AppManager.SessionManager.CurrentSession;
            // Back on a session that is not stimulating asks the resumable end question; the
            // default answer to it keeps the chat shown.
            Instrumentation.PressBack();
            Phone.Until(() => Acr.UserDialogs.UserDialogs.Instance.Shown.Any(d => d.Message == Lang.EndSessionAlert_resumable_text && d.Answer != null));
            Assert.IsType<ChatSessionPage>(Phone.ShownPage());
            var answer = Acr.UserDialogs.UserDialogs.Instance.Answer;
            // The answerer is swapped to choose End for this question only and to pass any other
            // question to the previous one; the finally restores it for later tests.
            Acr.UserDialogs.UserDialogs.Instance.Answer = d => d.Message == Lang.EndSessionAlert_resumable_text ? Lang.EndSessionAlert_EndButton_title : answer(d);
            try
            {
                TapEnabled(Instrumentation.RunOnMainSync(() => chat.FindByName<Views.Toolbar>("Toolbar")), "ChatMenuButton");
                TapEnabled(SubViews(chat).Children.OfType<Views.ChatMenu>().Single(), "EndSessionButton");
                // Ending from the menu saves "stopped" as the session's status and returns to the
                // overview.
                Phone.Until(() => Phone.ShownPage() is OverviewRootPage && session.UserSession.Status == "stopped");
            }
            finally
            {
                Acr.UserDialogs.UserDialogs.Instance.Answer = answer;
            }
        }

        /// <summary>Goes from the first preparation step to the connect step, taps Connect and
        /// returns the connect modal it shows.</summary>
        static HeadsetConnectModal ToConnect(PrepareHeadsetChatSubView prepare)
        {
            var carousel = Instrumentation.RunOnMainSync(() => prepare.FindByName<VideoCarousel>("Carousel"));
            TapEnabled(prepare, "NextButton");
            TapEnabled(prepare, "NextButton");
            // Two Next taps bring the carousel to index 2, where Next reads Connect; a third tap
            // opens the modal.
            Phone.Until(() => carousel.SelectedIndex == 2 && prepare.FindByName<LargeButton>("NextButton").Text == Lang.ConnectionFlow_NextButton_connect);
            TapEnabled(prepare, "NextButton");
            return Shows<HeadsetConnectModal>();
        }

        /// <summary>Walks the preparation steps (connecting at the battery step) to the tingle view,
        /// once the headset allows a start.</summary>
        static TingleChatSubView Prepare(ChatSessionPage chat)
        {
            var prepare = SubView<PrepareHeadsetChatSubView>(chat);
            var carousel = Instrumentation.RunOnMainSync(() => prepare.FindByName<VideoCarousel>("Carousel"));
            // Eight Next taps: at step 5 the electrodes must be detected, and from step 6 a ramp
            // up must be allowed. After each tap but the last the carousel index equals the step
            // (after the first tap, index 1), and the eighth tap leaves the carousel for the
            // tingle view.
            for (var step = 1; step <= 8; step++)
            {
                Phone.Until(() => Enabled(prepare, "NextButton"));
                if (step == 5)
                    Assert.True(App.AppManager.Headset.AreElectrodesDetected());
                if (step >= 6)
                    Assert.True(App.AppManager.Headset.IsRampUpAllowed());
                TapEnabled(prepare, "NextButton");
                if (step < 8)
                    Phone.Until(() => carousel.SelectedIndex == step);
            }
            var tingle = SubView<TingleChatSubView>(chat);
            Phone.Until(() => Enabled(tingle, "StartButton"));
            return tingle;
        }

        static T SubView<T>(ChatSessionPage chat) where T : BaseChatSubView
        {
            var container = SubViews(chat);
            // The wait runs on the main thread, and CurrentSubView is then read again there for
            // the cast.
            Phone.Until(() => container.CurrentSubView is T);
            return (T)Instrumentation.RunOnMainSync(() => container.CurrentSubView);
        }

        /// <summary>
        /// Enabled is only called inside waits, so it reads IsEnabled on the main thread.
        /// </summary>
        static bool Enabled(Element view, string name) => view.FindByName<LargeButton>(name).IsEnabled;

        /// <summary>Waits for the option bubble with the text, ready for a tap.</summary>
        static ChatBubbleView Option(ChatSessionPage chat, string text)
        {
            ChatBubbleView bubble = null;
            // Only the last single-option input is searched, so bubbles left in earlier inputs are
            // ignored; the bubble must also be Enabled, and the assignment inside the condition
            // keeps the match.
            Phone.Until(() => (bubble = InputViews(chat).OfType<SingleOptionChatInputView>().LastOrDefault() is View input
                ? Options(input).FirstOrDefault(b => b.Text == text && b.Enabled) : null) != null);
            return bubble;
        }

        /// <summary>As Phone.Until, for waits that outlast a ramp; returns the current sub view.</summary>
        static BaseChatSubView Within(int seconds, Func<bool> condition)
        {
            Phone.Until(condition, seconds);
            // Returns the current sub view of the chat shown, or null when the shown page is not a
            // chat.
            return Instrumentation.RunOnMainSync(() => Phone.ShownPage() is ChatSessionPage chat ? SubViews(chat).CurrentSubView : null);
        }
    }
}
