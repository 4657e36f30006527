using System;
using System.Collections.Generic;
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

namespace Flow.Forms.Tests
{
    /// <summary>The treatment overview, its reminders and a session's details, run from MainActivity.</summary>
    public class OverviewTests
    {
        static readonly string Zone = TimeZoneInfo.Local.DisplayName;

        static Task<T> Core<T>(Func<Task<T>> call) => Instrumentation.RunOnMainSync(call);

        /// <summary>A new user signs up, logs in and approves the agreements through the core; then
        /// <paramref name="setup"/> runs and the app is started again on the overview.</summary>
        static async Task<ListView> Overview(string email, Func<Task> setup = null)
        {
            Phone.Launch();
            var users = App.AppManager.UserManager;
            await Core(() => users.RegisterUser(email, "secret1"));
            await Core(() => users.LoginUser(email, "secret1"));
            await Core(() => users.SetAgreements());
            if (setup != null)
                await Instrumentation.RunOnMainSync(setup);
            Phone.Launch(fresh: false);
            return Loaded();
        }

        /// <summary>The overview's list once its loading dialog is gone.</summary>
        static ListView Loaded()
        {
            var overview = ((NavigationPage)((OverviewRootPage)Phone.ShownPage()).Detail).CurrentPage;
            Phone.Until(() => !UserDialogs.Instance.Shown.Last(dialog => dialog.Buttons.Length == 0).IsShowing);
            return overview.FindByName<ListView>("ProgramOverviewList");
        }

        /// <summary>Finishes program sessions 1 to <paramref name="count"/> through the core.</summary>
        static async Task Finish(int count)
        {
            for (var id = 1; id <= count; id++)
            {
                var session = await App.AppManager.SessionManager.CreateSession(Zone, id.ToString());
                await App.AppManager.MainApiClient.PutTreatmentSessionStatus(session.UserSession.Id, "finished");
            }
        }

        /// <summary>Taps a row the way the platform does and returns the page it shows modally.</summary>
        static SessionContentPage Tap(ListView list, int group, int row)
        {
            Instrumentation.RunOnMainSync(() => list.NotifyRowTapped(group, row, null));
            Phone.Until(() => Phone.ShownPage() is SessionContentPage);
            return (SessionContentPage)Phone.ShownPage();
        }

        static LargeButton Button(Page page) => page.FindByName<LargeButton>("SessionContentPageButton");

        static void Press(Page page) =>
            Instrumentation.RunOnMainSync(() => ((IButtonController)Button(page).FindByName<Button>("InnerButton")).SendClicked());

        /// <summary>Taps the page's button and returns the chat page it opens.</summary>
        static ChatSessionPage Click(Page page)
        {
            Press(page);
            Phone.Until(() => Phone.ShownPage() is ChatSessionPage);
            return (ChatSessionPage)Phone.ShownPage();
        }

        static string[] Chat(ChatSessionPage page) => Instrumentation.RunOnMainSync(() =>
            ((IEnumerable<ChatViewModel>)page.FindByName<ListView>("ChatListView").ItemsSource).OfType<ChatMessageViewModel>().Select(m => m.Text).ToArray());

        static string Text(Page page, string label) => Instrumentation.RunOnMainSync(() => page.FindByName<Label>(label).Text);

        [Fact]
        public async Task OverviewShowsTheProgramNumberedInOrder()
        {
            var dialogs = UserDialogs.Instance.Shown.Count;
            var list = await Overview("overview@example.org", () => Finish(1));

            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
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
            var at = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1).AddHours(9), TimeSpan.Zero);
            var notifications = NotificationCenter.Current.Scheduled.Count;
            var permissions = CrossPermissions.Current;
            permissions.Statuses[Permission.Reminders] = PermissionStatus.Denied;
            try
            {
                // Program session 2 is answered up to its schedule-session message through the core.
                await Overview("reminders@example.org", async () =>
                {
                    await Finish(1);
                    var api = App.AppManager.MainApiClient;
                    var session = await App.AppManager.SessionManager.CreateSession(Zone, "2");
                    var id = session.UserSession.Id;
                    var questions = session.Messages.Last();
                    var thoughts = (await api.RespondToTreatmentSessionMessage(id, questions.Id, new[] { "answer" }, null)).messages.Last();
                    var plan = (await api.RespondToTreatmentSessionMessage(id, thoughts.Id, null, new FreeTextResponseValueModel { FreeText = "Fine" })).messages.Last();
                    await api.RespondToTreatmentSessionMessage(id, plan.Id, null, new DatetimeResponseValueModel { Datetime = at });
                });

                // The user is asked and allows reminders: the notification is scheduled.
                Phone.Until(() => NotificationCenter.Current.Scheduled.Count > notifications);
                var notification = NotificationCenter.Current.Scheduled.Skip(notifications).Single();
                Assert.Equal(("Sleep well", "It is time for your next session.", at.ToLocalTime().DateTime),
                    (notification.Title, notification.Description, notification.NotifyTime));
                Assert.Contains(Permission.Reminders, permissions.Requested);

                // Asked again and denied, the app says reminders are off.
                permissions.Statuses[Permission.Reminders] = PermissionStatus.Denied;
                permissions.RequestAnswer = PermissionStatus.Denied;
                Phone.Launch(fresh: false);
                Phone.Until(() => UserDialogs.Instance.Shown.Any(d => d.Message == Lang.Permission_reminders_denied));
                Assert.Equal(notifications + 1, NotificationCenter.Current.Scheduled.Count);
            }
            finally
            {
                permissions.Statuses.Clear();
                permissions.RequestAnswer = PermissionStatus.Granted;
            }
        }

        [Fact]
        public async Task SessionDetailsStartResumeRestartReviewAndClose()
        {
            var list = await Overview("details@example.org");

            // An upcoming session has no button; Close closes its details.
            var upcoming = Tap(list, 1, 0);
            Assert.Equal("2. Your mood", Text(upcoming, "SessionTitleLabel"));
            Assert.False(Button(upcoming).IsVisible);
            Instrumentation.RunOnMainSync(() =>
            {
                var close = upcoming.FindByName<Label>("CloseButton");
                ((TapGestureRecognizer)close.GestureRecognizers[0]).SendTapped(close);
            });
            Phone.Until(() => Phone.ShownPage() is OverviewRootPage);
            Thread.Sleep(200); // the list takes taps again 100 ms after a push

            // Start creates the session and the chat opens with its first message.
            var next = Tap(list, 0, 0);
            Assert.Equal(("1. Getting started", Lang.ProgramOverviewSessionViewModel_Today, Lang.ProgramOverviewSessionViewModel_ProgramOverviewSessionViewModel_Do_this_session_today, Lang.SessionContentPage_Start),
                (Text(next, "SessionTitleLabel"), Text(next, "ScheduledTimeLabel"), Text(next, "SessionStatusLabel"), Button(next).Text));
            var chat = Click(next);
            Phone.Until(() => Chat(chat).FirstOrDefault() == "Welcome! This first session is short. We will test the headset and then start your first stimulation.");
            var started = App.AppManager.SessionManager.CurrentSession.UserSession.Id;

            // Started again, the session can be resumed (the same one, its messages shown) or restarted.
            try
            {
                Phone.Launch(fresh: false);
                UserDialogs.Instance.Answer = d => Lang.ResumeSessionAlert_ResumeButton_title;
                chat = Click(Tap(Loaded(), 0, 0));
                Assert.Equal(started, App.AppManager.SessionManager.CurrentSession.UserSession.Id);
                Phone.Until(() => Chat(chat).Length == 2);

                Phone.Launch(fresh: false);
                UserDialogs.Instance.Answer = d => Lang.ResumeSessionAlert_RestartButton_title;
                Click(Tap(Loaded(), 0, 0));
                Assert.NotEqual(started, App.AppManager.SessionManager.CurrentSession.UserSession.Id);
            }
            finally
            {
                UserDialogs.Instance.Answer = d => d.Cancel ?? d.Buttons[0];
            }

            // A completed session is reviewed read-only.
            await Core(() => App.AppManager.MainApiClient.PutTreatmentSessionStatus(App.AppManager.SessionManager.CurrentSession.UserSession.Id, "finished"));
            Phone.Launch(fresh: false);
            var completed = Tap(Loaded(), 0, 0);
            Assert.Equal(Lang.SessionContentPage_Review, Button(completed).Text);
            chat = Click(completed);
            Assert.True(App.AppManager.SessionManager.CurrentSession.CompletedSessionLoaded);
            Phone.Until(() => Chat(chat).Length == 2);
        }

        [Fact]
        public async Task StimulationLimitAndNetworkErrorShowTheirAlerts()
        {
            // A stimulation today, stored through the core and synced to the server.
            var list = await Overview("limit@example.org", async () =>
            {
                await App.AppManager.EventLogManager.StoreEvent("stimulation", 1800, "headset-1");
                while (await App.AppManager.MainApiClient.GetStimulationAllowed("headset-2", Zone))
                    await Task.Delay(50);
            });
            var dialogs = Instrumentation.Dialogs.Count;

            var details = Tap(list, 0, 0);
            Press(details);
            Phone.Until(() => Instrumentation.Dialogs.Skip(dialogs).Any(d => d.Title == Lang.SessionContentPage_Too_much_stimulation));

            // Offline, the overview comes from the cache and starting fails with a network error.
            Instrumentation.ForceStop();
            Config.MainApiUrl = "http://127.0.0.1:1/";
            Instrumentation.LaunchApp();
            details = Tap(Loaded(), 0, 0);
            Press(details);
            Phone.Until(() => Instrumentation.Dialogs.Skip(dialogs).Any(d => d.Title == Lang.NetworkErrorAlert_title));
            Assert.IsType<SessionContentPage>(Phone.ShownPage());
        }
    }
}
