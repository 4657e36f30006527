/*
 * Runs the app's managers against an in-process treatment server that Server starts once for the
 * whole test class on a free loopback port. Each test signs in a fresh account under a random
 * email, then drives registration, login, agreements, the program, treatment sessions, stimulation
 * limits, the event log, version offers, tickets and logout through AppManager. A second
 * AppManager built with NewApp stands for the next start, so what a test expects to be kept is
 * checked there. Asynchronous effects are polled with Until or awaited on event-backed task
 * completion sources with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Akavache;
using Android.OS;
using Microsoft.AspNetCore.Builder;
using Mixpanel;
using TreatmentServer;
using Xunit;

namespace ValbeVel.Tests
{
    /// <summary>The treatment service's stand-in on a free loopback port, for one test class.</summary>
    public sealed class Server : IAsyncLifetime
    {
        WebApplication app;
        public string Url;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system choose a free port; the server is told the latest
            // version is 2.0 and that updating is forced.
            app = TreatmentServerHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--LatestAppVersion", "2.0", "--ForceUpdate", "true" });
            await app.StartAsync();
            // The address is read only after start, since the port is known only then; the
            // trailing slash is part of the base URL the managers receive.
            Url = app.Urls.First() + "/";
        }

        public async Task DisposeAsync() => await app.DisposeAsync();
    }

    /// <summary>The app's jobs through AppManager and its managers, as the pages call them.</summary>
    public class ServerTests : IClassFixture<Server>
    {
        const string Password = "secret-password";
        /// <summary>
        /// Time zone name sent with each session and stimulation call.
        /// </summary>
        static readonly string Tz = TimeZoneInfo.Local.DisplayName;
        /// <summary>
        /// Two days ahead of today's UTC date at 10:00; every datetime answer sends this value and
        /// the reminder test compares the scheduled date with it.
        /// </summary>
        static readonly DateTimeOffset When = DateTime.UtcNow.Date.AddDays(2).AddHours(10);
        readonly string url;

        public ServerTests(Server server) => url = server.Url;

        // As the app starts: the AppManager restores a stored login, then App.OnStart calls
        // OnAppStarted, which a login's app instance registration needs.
        AppManager NewApp(string at = null, string version = "1.0")
        {
            // Each call builds a new manager against the same server, so a second call sees what
            // an earlier one stored, as the next start of the app would.
            var app = new AppManager(at ?? url, new MockHeadset(), "token", "en-US");
            app.OnAppStarted("Android", "org.flow.test", version);
            return app;
        }

        async Task<AppManager> SignedIn()
        {
            var app = NewApp();
            // A random email keeps accounts apart between tests that share the one server.
            var email = Guid.NewGuid().ToString("N") + "@example.org";
            Assert.Equal(RegisterUserResult.Success, await app.UserManager.RegisterUser(email, Password));
            Assert.Equal(LoginUserResult.Success, await app.UserManager.LoginUser(email, Password));
            return app;
        }

        /// <summary>
        /// Polls every 50 ms for up to 100 checks, about five seconds, then returns one final
        /// check, so a condition that never holds gives false instead of hanging.
        /// </summary>
        static async Task<bool> Until(Func<Task<bool>> done)
        {
            for (int i = 0; i < 100 && !await done(); i++)
                await Task.Delay(50);
            return await done();
        }

        // Answers the waiting messages as the chat page does: the first option, a date, a text, a
        // connected headset; a connected start-stimulation starts the countdown, whose
        // 30 minutes here pass at once after the first tick.
        static async Task Answer(TreatmentSessionController c, bool stimulate = true, int count = 20)
        {
            // Continues while the last message needs a response; count-- > 0 checks before
            // decrementing, so at most count answers are sent, 20 by default and exactly one with
            // count 1.
            for (var m = c.Messages.Last(); m.NeedsResponse && count-- > 0; m = c.Messages.Last())
            {
                // Options may be null, which leaves SelectedOptions null; otherwise Take(1) keeps
                // only the first option.
                m.SelectedOptions = m.Options?.Take(1).ToList();
                m.ResponseValue = m.ResponseType == "datetime" ? new DatetimeResponseValueModel { Datetime = When }
                    : m.ResponseType == "free-text" ? new FreeTextResponseValueModel { FreeText = "Calm" }
                    : m.ActivityType is "tingle" or "start-stimulation" ? new ConnectHeadsetResponseValueModel { Connected = true } : null;
                if (stimulate && m.ActivityType == "start-stimulation")
                {
                    c.StimulationTimer.WaitTime = 1;
                    c.StartStimulation();
                    c.StimulationTimer.WaitTime = 0;
                }
                await c.RespondToMessage(m);
            }
        }

        static async Task Complete(TreatmentSessionController c)
        {
            await Answer(c);
            // The finished status can arrive after the last response is sent, so it is polled.
            Assert.True(await Until(async () => c.UserSession.Status == "finished"));
        }

        [Fact]
        public async Task AnEmailIsRegisteredOnce()
        {
            var app = await SignedIn();
            // Registering the signed-in email a second time gives AlreadyRegistered instead of
            // another account.
            Assert.Equal(RegisterUserResult.AlreadyRegistered, await app.UserManager.RegisterUser(app.UserManager.CurrentUser.Email, Password));
        }

        [Fact]
        public async Task LoginNeedsThePasswordAndOutlivesARestart()
        {
            var app = await SignedIn();
            var user = app.UserManager.CurrentUser;
            Assert.Equal(LoginUserResult.Failure, await app.UserManager.LoginUser(user.Email, "wrong-password"));

            // A fresh manager restores the stored login with the same user id and can call the API
            // with it.
            var restarted = NewApp();
            Assert.Equal(user.Id, restarted.UserManager.CurrentUser.Id);
            Assert.NotNull(await restarted.MainApiClient.GetSchedule());
        }

        [Fact]
        public async Task PasswordResetIsRequested()
        {
            var app = await SignedIn();
            // Passes as long as the request does not throw; nothing else is checked.
            await app.MainApiClient.ResetPassword(app.UserManager.CurrentUser.Email);
        }

        [Fact]
        public async Task AgreementsAreSavedOnTheServerAndKept()
        {
            var app = await SignedIn();
            Assert.False(app.UserManager.HasApprovedAgreements);
            Assert.True(await app.UserManager.SetAgreements());
            // A fresh manager sees the approval, and logging in again still reports it approved.
            Assert.True(NewApp().UserManager.HasApprovedAgreements);

            Assert.Equal(LoginUserResult.Success, await app.UserManager.LoginUser(app.UserManager.CurrentUser.Email, Password));
            Assert.True(app.UserManager.HasApprovedAgreements);
        }

        [Fact]
        public async Task ProgramIsReadAndCachedForTheNextStart()
        {
            var app = await SignedIn();
            GetUserTreatmentProgramModel loaded = null;
            // The first callback is ignored; the program passed to the second one is kept.
            await app.UserProgramManager.GetUserProgram(_ => { }, p => loaded = p);

            // The first next session is getting-started, startable and with four activities,
            // followed by five upcoming sessions and none completed.
            Assert.Equal(("getting-started", true, 4), (loaded.NextSession.Key, loaded.NextSession.Startable, loaded.NextSession.Activities.Count));
            Assert.Equal(5, loaded.UpcomingSessions.Count);
            Assert.Empty(loaded.CompletedSessions);
            // A fresh manager reads the same next session back from its cache.
            Assert.Equal(loaded.NextSession.Id, (await NewApp().UserProgramManager.LoadCachedProgram()).NextSession.Id);
        }

        [Fact]
        public async Task SessionIsStoppedResumedAndRunToItsEnd()
        {
            var app = await SignedIn();
            var c = await app.SessionManager.CreateSession(Tz, "1");
            Assert.Equal(new[] { "base", "tingle" }, c.Messages.Select(m => m.ActivityType));
            // One answer to tingle reaches start-stimulation, whose activity at index 2 is then
            // started; Stop then leaves the session status as stopped.
            await Answer(c, count: 1);
            Assert.Equal("start-stimulation", c.Messages.Last().ActivityType);
            Assert.True(c.Activities[2].Started);
            await c.Stop();
            Assert.Equal("stopped", c.UserSession.Status);

            // The resumable session for key 1 is resumed, becomes the current one and keeps its
            // earlier tingle answer.
            var resumed = await app.SessionManager.ResumeSession(await app.SessionManager.GetResumableSession("1"), Tz);
            Assert.Same(resumed, app.SessionManager.CurrentSession);
            Assert.Equal(c.UserSession.Id, resumed.UserSession.Id);
            Assert.Equal("tingle", resumed.Messages[1].SelectedOption.key);

            await Complete(resumed);
            // Once the session is finished, key 1 has no resumable session.
            Assert.Null(await app.SessionManager.GetResumableSession("1"));
        }

        [Fact]
        public async Task AnsweredDateIsScheduledWithAReminder()
        {
            var app = await SignedIn();
            await Complete(await app.SessionManager.CreateSession(Tz, "1"));
            var reminder = new TaskCompletionSource<ScheduleItemModel>();
            // The handler is attached only after session 1 is complete, so the reminder it
            // receives comes from session 2.
            app.ScheduleManager.ReminderReceived += item => reminder.TrySetResult(item);

            // The end of a dialogue without stimulation finishes the session, which refetches the schedule.
            var c = await app.SessionManager.CreateSession(Tz, "2");
            await Answer(c);
            Assert.Equal(TreatmentSessionControllerState.Finished, c.State);
            // Answer sends When as the datetime, and the reminder must carry exactly that date,
            // not completed.
            var item = await reminder.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(("Sleep well", When, false), (item.Title, item.DateScheduled, item.Completed));
        }

        [Fact]
        public async Task FinishedSessionIsTrackedAfterItsPageCloses()
        {
            var app = await SignedIn();
            var c = await app.SessionManager.CreateSession(Tz, "1");

            // On the main loop, as the chat page: the dialogue ends without a stimulation, which
            // finishes the session, and the page is closed while the schedule is being refetched.
            var closed = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Post runs EndAndClose on the main thread; continuations run asynchronously, so
            // setting the result does not resume the awaiting test inline on that thread.
            new Handler(Looper.MainLooper).Post(() => closed.SetResult(EndAndClose()));
            async Task EndAndClose()
            {
                await Answer(c, stimulate: false);
                app.SessionManager.ClearCurrentSession();
            }
            // The outer await yields the posted task and the inner await waits for EndAndClose to
            // finish.
            await await closed.Task;

            // Expected tracking line with the user id and a JSON body; the doubled braces are
            // literal braces in the interpolated string.
            var line = $"track SESSION_STATUS_CHANGED {app.UserManager.CurrentUser.Id} {{\"status\":\"Finished\",\"id\":\"getting-started\",\"index\":1}}";
            // Polled because the tracking is sent after the page has already cleared the session.
            Assert.True(await Until(async () => MixpanelClient.Sent.Contains(line)));
        }

        [Fact]
        public async Task StimulationIsLoggedSyncedAndLimitsTheDay()
        {
            var app = await SignedIn();
            var earlier = await app.SessionManager.CreateSession(Tz, "1");
            var headset = app.Headset;
            // Before any stimulation, stimulation is allowed for the mock headset's serial number.
            Assert.True(await app.MainApiClient.GetStimulationAllowed(MockHeadset.DEVICE_SERIAL_NUMBER, Tz));

            var detected = new TaskCompletionSource<bool>();
            headset.StimulationStatusChanged += s => { if (s == HeadsetStimulationStatus.UserDetected) detected.TrySetResult(true); };
            await headset.ScanForPeripherals();
            await headset.Connect(headset.DiscoveredPeripherals[0]);
            await headset.StartWaitingForElectrodes();
            // The same connect sequence as the headset tests, with up to ten seconds for
            // UserDetected.
            await detected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await headset.RampUp();
            await headset.RampDown();
            // After one ramp up and down, the server is polled until it reports stimulation no
            // longer allowed.
            Assert.True(await Until(async () => !await app.MainApiClient.GetStimulationAllowed(MockHeadset.DEVICE_SERIAL_NUMBER, Tz)));

            // With the limit reached, both creating a new session and resuming the earlier one
            // throw StimulationLimitExceededException.
            await Assert.ThrowsAsync<StimulationLimitExceededException>(() => app.SessionManager.CreateSession(Tz, "1"));
            await Assert.ThrowsAsync<StimulationLimitExceededException>(() => app.SessionManager.ResumeSession(earlier.UserSession.Id, Tz));
            headset.Disconnect();
        }

        [Fact]
        public async Task EventStoredDuringAnUploadStaysQueued()
        {
            var app = await SignedIn();
            // A server that answers the upload only when the test says so.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var events = new EventLogManager(new MainApiClient($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/api/"), app.UserManager);

            // The first stored event is uploaded, and the test accepts that upload's connection
            // before storing the second event.
            await events.StoreEvent("stimulation", 60, "first");
            using (var upload = await server.AcceptTcpClientAsync())
            {
                // Stored while the first upload still has no response.
                await events.StoreEvent("stimulation", 30, "second");
                var stream = upload.GetStream();
                // A minimal HTTP 200 reply with a two-byte JSON body; the read loop then drains
                // the request until the client closes the connection.
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: 2\r\n\r\n{}"));
                while (await stream.ReadAsync(new byte[4096]) > 0) { }
            }
            server.Stop();

            async Task<List<EventModel>> Queued()
            {
                // Reads the unsynced queue from the local cache; a missing key counts as an empty
                // queue.
                try { return await BlobCache.LocalMachine.GetObject<List<EventModel>>("event-log-unsynced"); }
                catch (KeyNotFoundException) { return new List<EventModel>(); }
            }
            // Only the first event may leave the queue once its upload succeeds; the second,
            // stored during that upload, must remain queued.
            Assert.True(await Until(async () => !(await Queued()).Exists(e => e.device == "first")));
            Assert.Contains(await Queued(), e => e.device == "second");
        }

        [Fact]
        public async Task NewerVersionIsOfferedWhenThePushTokenArrives()
        {
            var app = await SignedIn();
            var offer = new TaskCompletionSource<(string, bool)>();
            app.NewVersionAvailable += (link, force) => offer.TrySetResult((link, force));
            // Setting the push token leads to the NewVersionAvailable event, which must carry the
            // example link with the forced flag set.
            app.SetFcmToken("fcm-token");
            Assert.Equal(("https://example.org/app", true), await offer.Task.WaitAsync(TimeSpan.FromSeconds(5)));

            // The next start registers with the stored token; an up-to-date version is not prompted.
            Assert.False((await NewApp(version: "2.0").RegisterAppInstance()).NewVersionAvailable);
        }

        [Fact]
        public async Task TicketIsIssuedForTheUser()
        {
            var app = await SignedIn();
            // The ticket client uses the api/ path under the server URL and the signed-in user's
            // auth token.
            var tickets = new TicketApiClient(url + "api/") { AuthToken = app.UserManager.AuthToken };
            var ticket = await tickets.GetTicket(app.UserManager.CurrentUser.Id);
            Assert.Equal(app.UserManager.CurrentUser.Id, ticket.UserId.ToString());
            // The checksum is the XOR of user id, sequence number and time.
            Assert.Equal(ticket.UserId ^ ticket.SequenceNumber ^ ticket.Time, ticket.Checksum);
            // A second request for the same user gets the next sequence number.
            Assert.Equal(ticket.SequenceNumber + 1, (await tickets.GetTicket(app.UserManager.CurrentUser.Id)).SequenceNumber);
        }

        [Fact]
        public async Task UnauthorizedAnswerLogsTheUserOut()
        {
            var app = await SignedIn();
            var user = app.UserManager.CurrentUser;
            var loggedOut = new TaskCompletionSource<UserModel>();
            app.UserManager.UserLogOut += u => loggedOut.TrySetResult(u);

            // A token the server rejects makes the next API call unauthorized; both GetSchedule
            // callbacks are ignored.
            app.MainApiClient.AuthToken = "revoked";
            await app.ScheduleManager.GetSchedule(_ => { }, _ => { });
            // The logout event must pass the same user object that was signed in.
            Assert.Same(user, await loggedOut.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // The logout is kept, so a fresh manager starts logged out.
            Assert.False(NewApp().UserManager.IsLoggedIn);
        }

        [Fact]
        public async Task NetworkFailureIsToldApart()
        {
            // Connections to this port fail, which registration and login report as NetworkError
            // and session creation as a thrown NetworkException.
            var app = NewApp("http://127.0.0.1:9/");
            Assert.Equal(RegisterUserResult.NetworkError, await app.UserManager.RegisterUser("someone@example.org", Password));
            Assert.Equal(LoginUserResult.NetworkError, await app.UserManager.LoginUser("someone@example.org", Password));
            await Assert.ThrowsAsync<NetworkException>(() => app.SessionManager.CreateSession(Tz, "1"));
        }
    }
}
