/*
 * Drives the account screens as a user does and checks the outcome by the page shown, the alert
 * text or what the account holds afterwards. Tests launch the app, type into entries and tap
 * controls found by name, then wait for pages and alerts through Shows and Phone.Until.
 * Registered, SetAgreements and LoginUser call App.AppManager.UserManager on the main thread,
 * either to set up an account without the sign-up screens or to check what the screens saved.
 * LaunchOffline is used for the connection alerts, and Launch(fresh: false) is used where a test
 * expects the session, settings, unfinished agreements, a logout or a revoked token to carry over
 * to the next launch.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Akavache;
using Android.App;
using Mixpanel;
using ValbeVel;
using Xamarin.Forms;
using Xunit;
using static Flow.Forms.Tests.Phone;

namespace Flow.Forms.Tests
{
    /// <summary>Create account, log in, forgot password, agreements, stay signed in and log out, as a
    /// user does them: typing into the entries, tapping, reading the alerts and the page shown.</summary>
    public class AccountTests
    {
        /// <summary>
        /// A GUID in "N" format is 32 hex digits without dashes, so each call gives a new address
        /// and tests don't run into one another's accounts.
        /// </summary>
        static string NewEmail() => Guid.NewGuid().ToString("N") + "@example.org";

        /// <summary>
        /// The text is set through RunOnMainSync rather than from the test's own thread, as a
        /// user's typing would leave it in the entry.
        /// </summary>
        static void Type(string entry, string text) => Instrumentation.RunOnMainSync(() => Find<Entry>(entry).Text = text);

        /// <summary>Runs the user's action and returns the alert it shows ("title: message").</summary>
        static string AlertOf(Action action)
        {
            // Counting the dialogs first lets the method read the one the action adds by its
            // index, even while older alerts remain in the list: with 2 dialogs before, it waits
            // for a third and reads Dialogs[2].
            var before = Instrumentation.Dialogs.Count;
            action();
            Phone.Until(() => Instrumentation.Dialogs.Count > before);
            var dialog = Instrumentation.Dialogs[before];
            return dialog.Title + ": " + dialog.Message;
        }

        /// <summary>A fresh app with a user registered through the core.</summary>
        static async Task<string> Registered()
        {
            Phone.Launch();
            var email = NewEmail();
            // Registering through the core skips the sign-up screens; asserting Success makes a
            // failed setup stop the test here rather than at a later, less clear step.
            Assert.Equal(RegisterUserResult.Success, await Instrumentation.RunOnMainSync(() => App.AppManager.UserManager.RegisterUser(email, Password)));
            return email;
        }

        static void LogIn(string email, string password = Password)
        {
            Type("EmailEntry", email);
            Type("PasswordEntry", password);
            Tap("LoginButton");
        }

        [Fact]
        public void CreateAccountRegistersAndOpensTheAgreements()
        {
            Phone.Launch();
            Tap("CreateAccountButton");
            Shows<CreateAccountPage>();
            var email = NewEmail();
            Type("EmailEntry", email);
            Type("PasswordEntry", Password);
            Tap("SignUpButton");

            Shows<SignUpAgreementPage>();
            var user = App.AppManager.UserManager.CurrentUser;
            Assert.Equal(email, user.Email);
            // Tracking is waited for off the main thread; the doubled braces in the interpolated
            // string give the literal JSON {"user":"1"} after the event name and the new user's
            // id.
            Phone.UntilOffMainThread(() => MixpanelClient.Sent.Contains($"track USER_SIGNUP {user.Id} {{\"user\":\"1\"}}"));
        }

        [Fact]
        public async Task CreateAccountAlerts()
        {
            // Besides launching the app, Registered gives an address that already has an account,
            // used by the last online check.
            var used = await Registered();
            Tap("CreateAccountButton");
            Shows<CreateAccountPage>();
            // Each check fixes the previous mistake, so the next alert comes from the next rule:
            // no e-mail, a malformed e-mail, a 5-character password (one under the minimum of 6),
            // then an address already registered.
            Assert.Equal("E-mail missing: Please enter your e-mail address.", AlertOf(() => Tap("SignUpButton")));
            Type("EmailEntry", "someone@");
            Assert.Equal("Invalid e-mail address: The e-mail address is not valid.", AlertOf(() => Tap("SignUpButton")));
            Type("EmailEntry", NewEmail());
            Type("PasswordEntry", "12345");
            Assert.Equal("Password too short: Your password must be at least 6 characters long.", AlertOf(() => Tap("SignUpButton")));
            Type("EmailEntry", used);
            Type("PasswordEntry", Password);
            Assert.StartsWith("Sign-up failed: An account with this e-mail address already exists.", AlertOf(() => Tap("SignUpButton")));

            // Offline, a valid new account fails only on reaching the server, and the user is
            // expected to stay on the form.
            LaunchOffline();
            Tap("CreateAccountButton");
            Shows<CreateAccountPage>();
            Type("EmailEntry", NewEmail());
            Type("PasswordEntry", Password);
            Assert.StartsWith("No connection: Could not reach the server.", AlertOf(() => Tap("SignUpButton")));
            Assert.IsType<CreateAccountPage>(Phone.ShownPage());
        }

        [Fact]
        public async Task LoginOpensTheAgreementsOrOnceAcceptedTheOverview()
        {
            var email = await Registered();
            Tap("LoginButton");
            Shows<LoginPage>();
            // A newly registered user has not accepted the agreements, so login is expected to
            // open them first.
            LogIn(email);
            Shows<SignUpAgreementPage>();

            // Accepting the agreements through the core and launching again checks the other
            // outcome of login.
            Assert.True(await Instrumentation.RunOnMainSync(() => App.AppManager.UserManager.SetAgreements()));
            Phone.Launch();
            Tap("LoginButton");
            Shows<LoginPage>();
            // The address is typed in upper case, so login must match e-mail regardless of case
            // while CurrentUser keeps the address as registered.
            LogIn(email.ToUpperInvariant());
            Shows<OverviewRootPage>();
            Assert.Equal(email, App.AppManager.UserManager.CurrentUser.Email);
        }

        [Fact]
        public async Task LoginAlerts()
        {
            var email = await Registered();
            Tap("LoginButton");
            Shows<LoginPage>();
            // The same alert is expected for a malformed address, an empty password and a wrong
            // password alike.
            const string failed = "Login failed: Check your e-mail address and password and try again.";
            Assert.Equal(failed, AlertOf(() => LogIn("someone@", Password)));
            Assert.Equal(failed, AlertOf(() => LogIn(email, "")));
            Assert.Equal(failed, AlertOf(() => LogIn(email, "wrong-password")));
            Assert.IsType<LoginPage>(Phone.ShownPage());

            LaunchOffline();
            Tap("LoginButton");
            Shows<LoginPage>();
            Assert.StartsWith("No connection: Could not reach the server.", AlertOf(() => LogIn(email)));
            // The e-mail typed by the failed login is still in its entry, so forgot password gets
            // as far as the server.
            Assert.StartsWith("No connection: Could not reach the server.", AlertOf(() => Tap("ForgotPasswordLabel")));
        }

        [Fact]
        public async Task ForgotPasswordSendsTheResetOrNamesTheMistake()
        {
            var email = await Registered();
            Tap("LoginButton");
            Shows<LoginPage>();
            Assert.Equal("E-mail missing: Please enter your e-mail address.", AlertOf(() => Tap("ForgotPasswordLabel")));
            Type("EmailEntry", "someone@");
            Assert.Equal("Invalid e-mail address: The e-mail address is not valid.", AlertOf(() => Tap("ForgotPasswordLabel")));
            Type("EmailEntry", NewEmail());
            // An address without an account gives a general error, of which only the start is
            // fixed.
            Assert.StartsWith("Something went wrong: ", AlertOf(() => Tap("ForgotPasswordLabel")));
            Type("EmailEntry", email);
            Assert.Equal($"Reset password: We have sent instructions for resetting your password to {email}.", AlertOf(() => Tap("ForgotPasswordLabel")));
        }

        [Fact]
        public async Task AgreementsAreReadTickedAndSaved()
        {
            var email = NewEmail();
            Phone.Launch();
            await RegisterAndLogIn(email);

            // Offline, the last page's save fails: the user is told and stays there to try again.
            LaunchOffline();
            // On the first two agreement pages, ticking and Next move on; the third page's Next
            // saves, and is tapped after the loop.
            for (var i = 0; i < 3; i++)
            {
                var page = Shows<SignUpAgreementPage>();
                Tap("CheckBoxLabel");
                if (i < 2)
                {
                    Tap("NextButton");
                    // The next agreement is a new SignUpAgreementPage of the same type, so the
                    // wait compares against the page captured before the tap.
                    Phone.Until(() => page != Phone.ShownPage());
                }
            }
            Assert.StartsWith("Something went wrong: ", AlertOf(() => Tap("NextButton")));
            Assert.IsType<SignUpAgreementPage>(Phone.ShownPage());
            // Next is enabled again after the failed save, so the user can retry.
            Assert.True(Find<LargeButton>("NextButton").IsEnabled);

            // After this launch the agreements start over from the first page, each unticked, as
            // the asserts below require.
            Phone.Launch(fresh: false);
            var titles = new[]
            {
                "I have read the privacy statement and I agree to it.",
                "None of the conditions on this page apply to me.",
                "I have read the warnings and I will follow them.",
            };
            for (var i = 0; i < titles.Length; i++)
            {
                var page = Shows<SignUpAgreementPage>();
                // Waiting for the label text ties each round to its agreement: round 0 the privacy
                // statement, 1 the conditions, 2 the warnings.
                Phone.Until(() => page == Phone.ShownPage() && Find<Label>("CheckBoxLabel").Text == titles[i]);
                // Back on an agreement page must neither leave the page nor close the activity.
                Instrumentation.PressBack();
                Instrumentation.WaitForIdleSync();
                Assert.Same(page, Phone.ShownPage());
                Assert.NotNull(Instrumentation.CurrentActivity);
                Assert.False(Find<LargeButton>("NextButton").IsEnabled);
                Tap("CheckBoxLabel");
                Assert.True(Find<LargeButton>("NextButton").IsEnabled);
                Tap("NextButton");
                Phone.Until(() => page != Phone.ShownPage());
            }

            Shows<OverviewRootPage>();
            var users = App.AppManager.UserManager;
            // Logging in again through the core and reading HasApprovedAgreements shows the
            // acceptance was stored for the account, not only on the screen.
            Assert.Equal(LoginUserResult.Success, await Instrumentation.RunOnMainSync(() => users.LoginUser(email, Password)));
            Assert.True(users.HasApprovedAgreements);
        }

        [Fact]
        public async Task StaySignedInWithTheUsersSettings()
        {
            var email = NewEmail();
            // The account is signed in first; this test then launches fresh and logs in through
            // the screens.
            await SignIn(email, relaunch: false);
            Phone.Launch();
            Tap("LoginButton");
            Shows<LoginPage>();
            LogIn(email);
            Shows<OverviewRootPage>();
            var id = App.AppManager.UserManager.CurrentUser.Id;
            // The setting is changed on the signed-in user in memory; 1.5 must still be there
            // after the next launch.
            App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier = 1.5f;
            // Home sends the app to the background before the launch that keeps state, so the
            // session and the setting must have been kept by then.
            Instrumentation.PressHome();

            Phone.Launch(fresh: false);
            Assert.IsType<OverviewRootPage>(Phone.ShownPage());
            Assert.Equal(id, App.AppManager.UserManager.CurrentUser.Id);
            Assert.Equal(1.5f, App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier);
        }

        [Fact]
        public async Task LogoutFromTheMenuShowsTheStartPage()
        {
            await SignIn(NewEmail());
            // The logout button is looked up by name in the flyout's Master page of the overview
            // and tapped.
            Tap(Shows<OverviewRootPage>().Master.FindByName<View>("LogoutButton"));
            Shows<StartPage>();

            // Launching again must still show the start page, so logout ended the stored session
            // and not just the screen.
            Phone.Launch(fresh: false);
            Assert.IsType<StartPage>(Phone.ShownPage());
        }

        [Fact]
        public async Task UnauthorizedAnswerLogsOut()
        {
            await SignIn(NewEmail(), relaunch: false);
            // The server no longer knows the stored token.
            await BlobCache.Secure.InsertObject("authToken", "revoked");
            // With the stored token unknown to the server, this launch is expected to end on the
            // start page, and the further launch below checks that it stays logged out.
            Phone.Launch(fresh: false);
            Shows<StartPage>();

            Phone.Launch(fresh: false);
            Assert.IsType<StartPage>(Phone.ShownPage());
        }
    }
}
