/*
 * Checks how the app starts, given what is stored between launches: which page the login and
 * agreement state leads to, and that a start is tracked and that a stimulation event queued in the
 * cache before the launch reaches the server. Each relaunch uses fresh: false, so the data written
 * before it is what the next start reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Akavache;
using Android.App;
using Mixpanel;
using ValbeVel;
using Xunit;

namespace Flow.Forms.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task StartPageFollowsLoginState()
        {
            Phone.Launch();
            Assert.IsType<StartPage>(Phone.ShownPage());

            await Phone.RegisterAndLogIn("start@example.org");
            Phone.Launch(fresh: false);
            // Logged in without agreements, the start shows the agreement page; once SetAgreements
            // succeeds, it shows the overview.
            Assert.IsType<SignUpAgreementPage>(Phone.ShownPage());

            Assert.True(await Instrumentation.RunOnMainSync(() => App.AppManager.UserManager.SetAgreements()));
            Phone.Launch(fresh: false);
            Assert.IsType<OverviewRootPage>(Phone.ShownPage());
        }

        [Fact]
        public async Task StartIsTrackedAndQueuedEventsAreSynced()
        {
            Phone.Launch();
            var api = App.AppManager.MainApiClient;
            Assert.Equal(RegisterUserResult.Success, await Instrumentation.RunOnMainSync(() => App.AppManager.UserManager.RegisterUser("queued@example.org", "secret1")));
            // What an earlier run left: its login and a stimulation logged while the server could not be reached.
            var login = await api.Authorize("queued@example.org", "secret1");
            await BlobCache.Secure.InsertObject("user", login.user);
            await BlobCache.Secure.InsertObject("authToken", login.token);
            await BlobCache.LocalMachine.InsertObject("event-log-unsynced", new List<EventModel> { new EventModel
            {
                event_id = Guid.NewGuid().ToString(), type = "stimulation", device = "queued-device", value = 1800,
                user = login.user.Id, date_logged = Utils.IsoDateTimeString(DateTime.UtcNow),
            } });
            // The lines sent so far are skipped below, so only a track line from this launch
            // counts.
            var sent = MixpanelClient.Sent.Count;

            Phone.Launch(fresh: false);
            Phone.UntilOffMainThread(() => MixpanelClient.Sent.Skip(sent).Any(line => line.StartsWith("track APP_START")));
            // The loop ends once the server stops allowing a stimulation for the queued device,
            // which is taken to mean the queued event has synced; it polls every 50 ms for up to 5
            // s.
            for (var waited = 0; await App.AppManager.MainApiClient.GetStimulationAllowed("queued-device", "UTC"); waited += 50)
            {
                Assert.True(waited < 5000, "Queued event not synced");
                await Task.Delay(50);
            }
        }
    }
}
