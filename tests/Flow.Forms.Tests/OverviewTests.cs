/*
 * Checks the treatment overview page and what it leads to. It covers the grouped list of numbered
 * sessions, reminders scheduled from a time answered in a session, and a session's details page
 * with its Start, Resume, Restart and Review paths. It also checks the alerts for the stimulation
 * limit and for a network error. The helpers wait for the list to finish loading, read the details
 * page's button and labels, and collect the chat's message texts on the main thread. Dialog
 * answers and permission states changed by a test are restored in finally blocks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Instrumentation = Android.App.Instrumentation;
using Plugin.LocalNotification;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using ValbeVel;
using ValbeVel.Localization;
using Xamarin.Forms;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    /// <summary>The treatment overview, its reminders and a session's details, run from MainActivity.</summary>
    public class OverviewTests
    {
        /// <summary>The overview's list once its loading dialog is gone.</summary>
        static ListView Loaded()
        {
            var list = OverviewList();
            // The loading dialog is taken as the last shown dialog without buttons; the list is
            // returned only once that dialog is hidden.
            Phone.Until(() => !UserDialogs.Instance.Shown.Last(dialog => dialog.Buttons.Length == 0).IsShowing);
            return list;
        }

        static LargeButton Button(Page page) => page.FindByName<LargeButton>("SessionContentPageButton");

        /// <summary>
        /// The chat items belong to the UI, so their texts are read on the main thread.
        /// </summary>
        static string[] Messages(ChatSessionPage page) => Instrumentation.RunOnMainSync(() => ChatItems(page).OfType<ChatMessageViewModel>().Select(m => m.Text).ToArray());

        static string Text(Page page, string label) => Instrumentation.RunOnMainSync(() => page.FindByName<Label>(label).Text);

        [Fact]
        public async Task OverviewShowsTheProgramNumberedInOrder()
        {
            // Dialogs shown before signing in are counted, so the final check looks only at those
            // shown after.
            var dialogs = UserDialogs.Instance.Shown.Count;
            await SignIn("overview@example.org", finishedSessions: 1);
            var list = Loaded();

            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            // Each group becomes its header label's text followed by the titles of its cells, as
            // "Header: title, title".
            var groups = Instrumentation.RunOnMainSync(() => Enumerable.Range(0, items.Count).Select(items.GetGroup)
                .Select(g => ((Label)((ContentView)((ViewCell)g.HeaderContent).View).Content).Text + ": " + string.Join(", ", g.Select(cell => ((ProgramOverviewViewCell)cell).FindByName<Label>("SessionTitle").Text)))
                .ToList());
            Assert.Equal(new[]
            {
                Lang.TreatmentOverviewPage_Completed + ": 1. Getting started",
                Lang.TreatmentOverviewPage_Next_session + ": 2. Your mood",
                Lang.TreatmentOverviewPage_Upcoming + ": 3. Sleep well, 4. Food and mood, 5. Calm breathing, 6. Move your body",
            }, groups);
            // The loading dialog shown while the program loads is the one hidden afterwards.
            Phone.Until(() => !UserDialogs.Instance.Shown.Skip(dialogs).Single().IsShowing);
        }

        [Fact]
        public async Task RemindersOfTheScheduleAreScheduledWhenAllowed()
        {
            // This is 09:00 UTC tomorrow, the time answered in the schedule message; the
            // notification is expected at that instant in local time.
            var at = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1).AddHours(9), TimeSpan.Zero);
            // Notifications already scheduled by earlier tests are counted so that only the new
            // one is read.
            var notifications = NotificationCenter.Current.Scheduled.Count;
            var permissions = CrossPermissions.Current;
            // Reminders start denied, so the app must request them, and the request is answered
            // with allowed.
            permissions.Statuses[Permission.Reminders] = PermissionStatus.Denied;
            try
            {
                // Program session 2 is answered up to its schedule-session message through the core.
                await SignIn("reminders@example.org", finishedSessions: 1, relaunch: false);
                // The API answers three messages in turn: the question's option, the free text and
                // then the date-time for the schedule message. Each answer's reply gives the next
                // message to answer.
                await Instrumentation.RunOnMainSync(async () =>
                {
                    var api = App.AppManager.MainApiClient;
                    var session = await App.AppManager.SessionManager.CreateSession(Tz, "2");
                    var id = session.UserSession.Id;
                    var questions = session.Messages.Last();
                    var thoughts = (await api.RespondToTreatmentSessionMessage(id, questions.Id, new[] { "answer" }, null)).messages.Last();
                    var plan = (await api.RespondToTreatmentSessionMessage(id, thoughts.Id, null, new FreeTextResponseValueModel { FreeText = "Fine" })).messages.Last();
                    await api.RespondToTreatmentSessionMessage(id, plan.Id, null, new DatetimeResponseValueModel { Datetime = at });
                });
                Phone.Launch(fresh: false);
                Loaded();

                // The user is asked and allows reminders: the notification is scheduled.
                Phone.Until(() => NotificationCenter.Current.Scheduled.Count > notifications);
                var notification = NotificationCenter.Current.Scheduled.Skip(notifications).Single();
                Assert.Equal(("Sleep well", "It is time for your next session.", at.ToLocalTime().DateTime),
                    (notification.Title, notification.Description, notification.NotifyTime));
                Assert.Contains(Permission.Reminders, permissions.Requested);

                // Asked again and denied, the app says reminders are off.
                permissions.Statuses[Permission.Reminders] = PermissionStatus.Denied;
                // With both the status and the request denied, the app shows the denied message
                // and schedules nothing more.
                permissions.RequestAnswer = PermissionStatus.Denied;
                Phone.Launch(fresh: false);
                Phone.Until(() => UserDialogs.Instance.Shown.Any(d => d.Message == Lang.Permission_reminders_denied));
                Assert.Equal(notifications + 1, NotificationCenter.Current.Scheduled.Count);
            }
            finally
            {
                // The statuses are cleared and requests are granted again, so tests after this one
                // start from the same permission state.
                permissions.Statuses.Clear();
                permissions.RequestAnswer = PermissionStatus.Granted;
            }
        }

        [Fact]
        public async Task SessionDetailsStartResumeRestartReviewAndClose()
        {
            await SignIn("details@example.org");
            var list = Loaded();

            // An upcoming session has no button; Close closes its details.
            var upcoming = OpenDetails(list, 1, 0);
            Assert.Equal("2. Your mood", Text(upcoming, "SessionTitleLabel"));
            Assert.False(Button(upcoming).IsVisible);
            Tap(upcoming.FindByName<Label>("CloseButton"));
            Shows<OverviewRootPage>();
            Thread.Sleep(200); // the list takes taps again 100 ms after a push

            // Start creates the session and the chat opens with its first message.
            var next = OpenDetails(list, 0, 0);
            Assert.Equal(("1. Getting started", Lang.ProgramOverviewSessionViewModel_Today, Lang.ProgramOverviewSessionViewModel_ProgramOverviewSessionViewModel_Do_this_session_today, Lang.SessionContentPage_Start),
                (Text(next, "SessionTitleLabel"), Text(next, "ScheduledTimeLabel"), Text(next, "SessionStatusLabel"), Button(next).Text));
            var chat = OpenChat(next);
            Phone.Until(() => Messages(chat).FirstOrDefault() == "Welcome! This first session is short. We will test the headset and then start your first stimulation.");
            // The id is kept to tell a resumed session from a restarted one.
            var started = App.AppManager.SessionManager.CurrentSession.UserSession.Id;

            // Started again, the session can be resumed (the same one, its messages shown) or restarted.
            try
            {
                Phone.Launch(fresh: false);
                UserDialogs.Instance.Answer = d => Lang.ResumeSessionAlert_ResumeButton_title;
                chat = OpenChat(OpenDetails(Loaded(), 0, 0));
                Assert.Equal(started, App.AppManager.SessionManager.CurrentSession.UserSession.Id);
                Phone.Until(() => Messages(chat).Length == 2);

                Phone.Launch(fresh: false);
                UserDialogs.Instance.Answer = d => Lang.ResumeSessionAlert_RestartButton_title;
                OpenChat(OpenDetails(Loaded(), 0, 0));
                Assert.NotEqual(started, App.AppManager.SessionManager.CurrentSession.UserSession.Id);
            }
            finally
            {
                // The default dialog answer is put back: Cancel when the dialog has one, otherwise
                // its first button.
                UserDialogs.Instance.Answer = d => d.Cancel ?? d.Buttons[0];
            }

            // A completed session is reviewed read-only.
            await Instrumentation.RunOnMainSync(() => App.AppManager.MainApiClient.PutTreatmentSessionStatus(App.AppManager.SessionManager.CurrentSession.UserSession.Id, "finished"));
            Phone.Launch(fresh: false);
            var completed = OpenDetails(Loaded(), 0, 0);
            Assert.Equal(Lang.SessionContentPage_Review, Button(completed).Text);
            chat = OpenChat(completed);
            Assert.True(App.AppManager.SessionManager.CurrentSession.CompletedSessionLoaded);
            Phone.Until(() => Messages(chat).Length == 2);
        }

        [Fact]
        public async Task StimulationLimitAndNetworkErrorShowTheirAlerts()
        {
            // A stimulation today, stored through the core and synced to the server.
            await SignIn("limit@example.org", relaunch: false);
            // After the stored stimulation, the loop polls until the server no longer allows
            // another stimulation, which shows the event has been synced.
            await Instrumentation.RunOnMainSync(async () =>
            {
                await App.AppManager.EventLogManager.StoreEvent("stimulation", 1800, "headset-1");
                while (await App.AppManager.MainApiClient.GetStimulationAllowed("headset-2", Tz))
                    await Task.Delay(50);
            });
            Phone.Launch(fresh: false);
            var list = Loaded();
            // Dialogs are counted here so that only alerts raised by the taps below are matched.
            var dialogs = Instrumentation.Dialogs.Count;

            var details = OpenDetails(list, 0, 0);
            Tap(Button(details));
            Phone.Until(() => Instrumentation.Dialogs.Skip(dialogs).Any(d => d.Title == Lang.SessionContentPage_Too_much_stimulation));

            // Offline, the overview comes from the cache and starting fails with a network error.
            LaunchOffline();
            details = OpenDetails(Loaded(), 0, 0);
            Tap(Button(details));
            Phone.Until(() => Instrumentation.Dialogs.Skip(dialogs).Any(d => d.Title == Lang.NetworkErrorAlert_title));
            // The failed start leaves the details page shown instead of opening the chat.
            Assert.IsType<SessionContentPage>(Phone.ShownPage());
        }
    }
}
