using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using ValbeVel;
using Xamarin.Forms;
using Xunit;

namespace Flow.Forms.Tests
{
    /// <summary>A user's steps for the MADRS, menu, lifecycle and update tests.</summary>
    static class Issue10Phone
    {
        /// <summary>Registers and signs in a user who accepted the agreements, then restarts the
        /// app, which opens on the overview.</summary>
        public static async Task SignedIn(string email, bool restart = true)
        {
            var users = App.AppManager.UserManager;
            Assert.Equal(RegisterUserResult.Success, await Instrumentation.RunOnMainSync(() => users.RegisterUser(email, "secret1")));
            Assert.Equal(LoginUserResult.Success, await Instrumentation.RunOnMainSync(() => users.LoginUser(email, "secret1")));
            Assert.True(await Instrumentation.RunOnMainSync(() => users.SetAgreements()));
            if (restart)
                Phone.Launch(fresh: false);
        }

        public static void Tap(Button button) => Instrumentation.RunOnMainSync(() => ((IButtonController)button).SendClicked());

        public static void Tap(LargeButton button) => Tap(button.FindByName<Button>("InnerButton"));

        public static void Tap(View view) => Instrumentation.RunOnMainSync(() =>
            view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(view));

        /// <summary>The page shown beside the overview's menu.</summary>
        public static Page Detail() => Instrumentation.RunOnMainSync(() => ((NavigationPage)((OverviewRootPage)Phone.ShownPage()).Detail).CurrentPage);
    }
}
