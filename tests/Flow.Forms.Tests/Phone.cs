using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akavache;
using Instrumentation = Android.App.Instrumentation;
using TreatmentServer;
using ValbeVel;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flow.Forms.Tests
{
    /// <summary>Starts the app as the phone does, against the treatment server's stand-in on a free
    /// loopback port, reads what it shows and acts as its user. Each helper may be called from the
    /// test's thread or the main thread.</summary>
    static class Phone
    {
        public const string Password = "secret1";

        /// <summary>The time zone the app sends with a session, as SessionContentPage does.</summary>
        public static string Tz => TimeZoneInfo.Local.DisplayName;

        static readonly Lazy<string> server = new Lazy<string>(() =>
        {
            // The app reports its version code (1) as its version: no newer one to prompt for.
            var host = TreatmentServerHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--LatestAppVersion", "1" });
            host.StartAsync().Wait();
            return host.Urls.First() + "/";
        });

        /// <summary>Kills the app and launches it again; fresh, it gets an empty data folder.</summary>
        public static void Launch(bool fresh = true)
        {
            Instrumentation.ForceStop();
            if (fresh)
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
                BlobCache.Shutdown().Wait();
            }
            Config.MainApiUrl = server.Value;
            Instrumentation.LaunchApp();
        }

        /// <summary>Kills the app and launches it again, its data kept, with the server out of reach.</summary>
        public static void LaunchOffline()
        {
            Instrumentation.ForceStop();
            Config.MainApiUrl = "http://127.0.0.1:1/";
            Instrumentation.LaunchApp();
        }

        public static Page ShownPage() => Instrumentation.RunOnMainSync(() =>
        {
            var page = Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() ?? Application.Current.MainPage;
            while (page is IPageContainer<Page> container)
                page = container.CurrentPage;
            return page;
        });

        /// <summary>Waits until the page shown is a <typeparamref name="TPage"/> and returns it.</summary>
        public static TPage Shows<TPage>() where TPage : Page
        {
            Until(() => ShownPage() is TPage);
            return (TPage)ShownPage();
        }

        /// <summary>The view named <paramref name="name"/> on the page shown.</summary>
        public static T Find<T>(string name) => Instrumentation.RunOnMainSync(() => ShownPage().FindByName<T>(name));

        /// <summary>Waits until the condition, checked on the main thread, holds.</summary>
        public static void Until(Func<bool> condition, int seconds = 10) =>
            UntilOffMainThread(() => Instrumentation.RunOnMainSync(condition), seconds);

        /// <summary>Waits until the condition, checked on the test's thread, holds: for waits that
        /// must not queue on the main thread, which a dialog's answer may block.</summary>
        public static void UntilOffMainThread(Func<bool> condition, int seconds = 10)
        {
            for (var waited = 0; !condition(); waited += 50)
            {
                Assert.True(waited < seconds * 1000, "Timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>Taps the view as the platform does: a button (a LargeButton's inner one) is
        /// clicked, any other view's tap gesture is tapped.</summary>
        public static void Tap(View view) => Instrumentation.RunOnMainSync(() =>
        {
            if (view is LargeButton large)
                view = large.FindByName<Button>("InnerButton");
            if (view is Button button)
                ((IButtonController)button).SendClicked();
            else
                view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(view);
        });

        /// <summary>Taps the view named <paramref name="name"/> on the page shown.</summary>
        public static void Tap(string name) => Tap(Find<View>(name));

        /// <summary>Taps the view named <paramref name="name"/> in <paramref name="scope"/>, which must be
        /// shown and enabled.</summary>
        public static void TapEnabled(Element scope, string name) => Instrumentation.RunOnMainSync(() =>
        {
            var view = scope.FindByName<View>(name);
            Assert.True(view.IsVisible && view.IsEnabled, name);
            Tap(view);
        });

        /// <summary>Registers a new user and logs them in through the core.</summary>
        public static async Task RegisterAndLogIn(string email)
        {
            var users = App.AppManager.UserManager;
            Assert.Equal(RegisterUserResult.Success, await Instrumentation.RunOnMainSync(() => users.RegisterUser(email, Password)));
            Assert.Equal(LoginUserResult.Success, await Instrumentation.RunOnMainSync(() => users.LoginUser(email, Password)));
        }

        /// <summary>Launches the app fresh with a new user who registered, logged in and accepted the
        /// agreements and finished program sessions 1 to <paramref name="finishedSessions"/>, all
        /// through the core; then, if <paramref name="relaunch"/>, starts it again, on the overview.</summary>
        public static async Task SignIn(string email, int finishedSessions = 0, bool relaunch = true)
        {
            Launch();
            await RegisterAndLogIn(email);
            var app = App.AppManager;
            Assert.True(await Instrumentation.RunOnMainSync(() => app.UserManager.SetAgreements()));
            for (var id = 1; id <= finishedSessions; id++)
            {
                var session = await Instrumentation.RunOnMainSync(() => app.SessionManager.CreateSession(Tz, id.ToString()));
                await Instrumentation.RunOnMainSync(() => app.MainApiClient.PutTreatmentSessionStatus(session.UserSession.Id, "finished"));
            }
            if (relaunch)
                Launch(fresh: false);
        }

        /// <summary>The page shown beside the overview's menu.</summary>
        public static Page Detail() => Instrumentation.RunOnMainSync(() => ((NavigationPage)((OverviewRootPage)ShownPage()).Detail).CurrentPage);

        /// <summary>The overview's list of program sessions, grouped: completed, next, upcoming.</summary>
        public static ListView OverviewList() => Instrumentation.RunOnMainSync(() => Detail().FindByName<ListView>("ProgramOverviewList"));

        /// <summary>Taps a row of the overview as the platform does and returns the session's details
        /// it shows.</summary>
        public static SessionContentPage OpenDetails(ListView overview, int group, int row)
        {
            Instrumentation.RunOnMainSync(() => overview.NotifyRowTapped(group, row, null));
            return Shows<SessionContentPage>();
        }

        /// <summary>Taps the details' button (Start, Resume or Review) and returns the chat it opens.</summary>
        public static ChatSessionPage OpenChat(Page details)
        {
            TapEnabled(details, "SessionContentPageButton");
            return Shows<ChatSessionPage>();
        }

        /// <summary>Opens program session <paramref name="programSession"/> from the overview shown, once
        /// it is offered as the next one: taps its row, then Start.</summary>
        public static ChatSessionPage OpenSession(int programSession)
        {
            var list = OverviewList();
            var id = programSession.ToString();
            var group = -1;
            Until(() => list.ItemsSource is IEnumerable<IList<ProgramOverviewSessionViewModel>> groups
                && (group = groups.ToList().FindIndex(g => g.Any(s => s.CompletedState == SessionCompletedState.Next && s.ProgramSession.Id == id))) >= 0);
            return OpenChat(OpenDetails(list, group, 0));
        }

        /// <summary>The chat's items: the messages and the user's responses.</summary>
        public static IList<ChatViewModel> ChatItems(ChatSessionPage chat) =>
            Instrumentation.RunOnMainSync(() => (IList<ChatViewModel>)chat.FindByName<ListView>("ChatListView").ItemsSource);

        /// <summary>The chat's input views, the last one added last.</summary>
        public static IList<View> InputViews(ChatSessionPage chat) =>
            Instrumentation.RunOnMainSync(() => chat.FindByName<Grid>("InputViewContainerLayout").Children.ToList());

        /// <summary>The option bubbles of a chat input view.</summary>
        public static IList<ChatBubbleView> Options(View input) => Instrumentation.RunOnMainSync(() =>
            input.FindByName<StackLayout>("BubbleStackLayout").Children.Cast<ChatBubbleViewContainer>().Select(c => c.Bubble).ToList());

        /// <summary>Taps the input view's option with the text.</summary>
        public static void TapOption(View input, string text) => Tap(Options(input).Single(bubble => bubble.Text == text));

        /// <summary>The chat's container of sub views (the activities shown over it) and its menu.</summary>
        public static SubViewContainer SubViews(ChatSessionPage chat) => Instrumentation.RunOnMainSync(() => chat.FindByName<SubViewContainer>("SubViewContainer"));
    }
}
