/*
 * Pushes the headset test page as a modal over a freshly launched app and follows its status label
 * as the mock headset is detected, started and paused, checking the readings it shows; popping the
 * modal must then disconnect the headset.
 */
using Instrumentation = Android.App.Instrumentation;
using ValbeVel;
using Xamarin.Forms;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    public class StimulationPageTests
    {
        [Fact]
        public void HeadsetTestPageConnectsShowsReadingsAndStartsAndPauses()
        {
            Phone.Launch();
            var page = Instrumentation.RunOnMainSync(() => new StimulationPage());
            Instrumentation.RunOnMainSync(() => Application.Current.MainPage.Navigation.PushModalAsync(page));
            // Text reads a label's text; the waits call it on the main thread.
            string Text(string label) => page.FindByName<Label>(label).Text;

            // The mock headset: 50 % battery, 4000 Ohm, no current, and no current limit set.
            Phone.Until(() => Text("StatusLabel") == "UserDetected");
            Assert.Equal(("Current: 0/0 uA", "Resistance: 4000 Ohm", "Battery: 50%"), (Text("CurrentLabel"), Text("ResistanceLabel"), Text("BatteryLabel")));
            // Start and Pause are plain Buttons, so Tap sends their clicks.
            Tap(page.FindByName<Button>("StartButton"));
            Phone.Until(() => Text("StatusLabel") == "RampUp");
            Tap(page.FindByName<Button>("PauseButton"));
            Phone.Until(() => Text("StatusLabel") == "RampDown");

            Instrumentation.RunOnMainSync(() => Application.Current.MainPage.Navigation.PopModalAsync());
            Phone.Until(() => !App.AppManager.Headset.IsConnected);
        }
    }
}
