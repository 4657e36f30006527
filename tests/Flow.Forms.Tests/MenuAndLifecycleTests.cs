/*
 * Checks the overview's side menu and the app's behaviour when it is left and resumed. The first
 * test opens the menu and follows its helplines, shop and treatment entries, then checks the two
 * links handed on to other apps. The second test starts a stimulating session and checks that
 * watching a video does not pause it. It then sends the app home to pause it, changes the
 * headset's status while away, and checks that returning rereads the status and that a relaunch
 * keeps the reading speed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Flow.Forms.Droid;
using ValbeVel;
using Xamarin.Forms;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    public class MenuAndLifecycleTests
    {
        [Fact]
        public async Task MenuShowsTheVersionAndOpensItsPagesAndLinks()
        {
            await SignIn("menu@example.org");
            var root = (OverviewRootPage)Phone.ShownPage();
            var menu = (OverviewMenuPage)root.Master;
            Instrumentation.RunOnMainSync(() => root.IsPresented = true);
            Assert.Equal("Version 1.0", menu.FindByName<Label>("AppVersionLabel").Text);

            Tap(menu.FindByName<BoxView>("HelplinesButton"));
            // Choosing an entry changes the detail page and closes the menu.
            Phone.Until(() => Detail() is HelplinesPage && !root.IsPresented);
            Tap(Detail().FindByName<LargeButton>("OpenLinkButton"));
            Tap(menu.FindByName<BoxView>("ShopButton"));
            Tap(menu.FindByName<BoxView>("YourTreatmentButton"));
            Phone.Until(() => Detail() is ProgramOverviewPage);
            Instrumentation.WaitForIdleSync();
            // The two newest intents come from the helpline link and the shop entry; the treatment
            // entry adds none after them.
            Assert.Equal(new[] { "https://en.wikipedia.org/wiki/List_of_suicide_crisis_lines", "https://shop.example/" },
                Instrumentation.HandedOnIntents.Select(i => i.Data.ToString()).TakeLast(2));
        }
    
        [Fact]
        public async Task SleepPausesTheSessionAndSavesSettingsButNotForAVideoAndResumeRereadsTheHeadset()
        {
            await SignIn("sleep@example.org");
            var app = App.AppManager;
            var session = await Instrumentation.RunOnMainSync(() => app.SessionManager.CreateSession(Tz, "1"));
            Instrumentation.RunOnMainSync(session.StartStimulation);
            app.UserManager.CurrentUserSettings.TextTimeoutMultiplier = 2; // the reading speed, as the chat menu sets it

            var video = Instrumentation.RunOnMainSync(() => App.Instance.ShowYouTubeActivity("video-left-early"));
            Phone.Until(() => Instrumentation.CurrentActivity is YouTubeActivity);
            // While the YouTube activity is on top, the session keeps stimulating, so leaving for
            // a video does not pause it.
            Assert.True(session.IsStimulating());
            Instrumentation.PressBack();
            await video;

            // A connected headset whose status changes while the app is away, its notice lost.
            var headset = app.Headset;
            await headset.ScanForPeripherals();
            Assert.True(await headset.Connect(headset.DiscoveredPeripherals[0]));
            // Status notifications are turned off, so the change made while away can only be
            // learnt by reading the status on return.
            await headset.SetCharacteristicNotify(headset.C[HeadsetCharacteristic.StimulationStatus], false);
            Instrumentation.PressHome();
            Phone.Until(() => session.State == TreatmentSessionControllerState.StimulationPaused);
            // The headset's buffers are reached by reflection, and the first byte of the status
            // buffer is set to WaitForUser, as a device would change it.
            var buffers = (Dictionary<string, byte[]>)typeof(MockHeadset).GetField("characteristicBuffers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(headset);
            buffers[headset.C[HeadsetCharacteristic.StimulationStatus]][0] = (byte)HeadsetStimulationStatus.WaitForUser;
            Instrumentation.ReturnToApp();
            Phone.Until(() => headset.StimulationStatus == HeadsetStimulationStatus.WaitForUser);
            headset.Disconnect();

            Phone.Launch(fresh: false);
            // The multiplier of 2 was set only in memory, so finding it after relaunch shows it
            // was saved when the app went home.
            Assert.Equal(2, App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier);
        }
    }
}
