using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.App;
using TreatmentServer;
using ValbeVel.Localization;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    public class UpdateTests
    {
        /// <summary>Starts the app against a service that offers version 2 from the link.</summary>
        static async Task<IAsyncDisposable> LaunchOffering(string link, bool force)
        {
            var server = TreatmentServerHost.Build(new[] { "--urls", "http://127.0.0.1:0", "--LatestAppVersion", "2", "--ForceUpdate", force.ToString(), "--UpdateLink", link });
            await server.StartAsync();
            Phone.Launch();
            Instrumentation.ForceStop();
            Config.MainApiUrl = server.Urls.First() + "/";
            Instrumentation.LaunchApp();
            Phone.Until(() => App.AppManager.AppInstance.FcmToken != null); // the phone's push token
            return server;
        }

        static void Relaunch()
        {
            Instrumentation.ForceStop();
            Instrumentation.LaunchApp();
        }

        static int Opened(string link) => Instrumentation.HandedOnIntents.Count(i => i.Data?.ToString() == link);

        static int Shown(string title, string answer) => UserDialogs.Instance.Shown.Count(d => d.Title == title && d.Answer == answer);

        [Fact]
        public async Task NewerVersionIsPromptedWhenThePushTokenArrives()
        {
            var dialogs = UserDialogs.Instance;
            var cancel = dialogs.Answer;
            try
            {
                // Optional: signing in registers the app with the token the phone handed at launch;
                // "Not now" opens nothing, "Update" at the next start's token opens the link. Only
                // registered and logged in: with a dialog's answer blocking the main thread, no later
                // step could run.
                await using (await LaunchOffering("https://example.org/optional", force: false))
                {
                    await RegisterAndLogIn("optional@example.org");
                    UntilOffMainThread(() => Shown(Lang.App_Update_available, Lang.App_Not_now) == 1);
                    dialogs.Answer = d => Lang.App_Update;
                    Relaunch();
                    UntilOffMainThread(() => Shown(Lang.App_Update_available, Lang.App_Update) == 1 && Opened("https://example.org/optional") == 1);
                }

                // Forced: the alert is shown and the link opened at once.
                dialogs.Answer = cancel;
                await using (await LaunchOffering("https://example.org/forced", force: true))
                {
                    await RegisterAndLogIn("forced@example.org");
                    Relaunch();
                    UntilOffMainThread(() => Shown(Lang.App_Update_required, Lang.App_Update) == 2 && Opened("https://example.org/forced") == 2);
                }
            }
            finally
            {
                dialogs.Answer = cancel;
            }
        }
    }
}
