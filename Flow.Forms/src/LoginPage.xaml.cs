/*
 * Login screen logic: it checks the typed email and password, sends them to the user manager, and
 * responds to the result with an alert or with navigation. After a successful login,
 * NavToCorrectPage picks the next page from the user's agreement state and loads the user program
 * before showing the overview. Forgot-password requests a reset for the typed email and reports
 * network or request errors through alerts. Entry Completed events move focus from email to
 * password, and then run the login handler.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ValbeVel;
using ValbeVel.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : BasePage
    {
        public LoginPage()
        {
            InitializeComponent();
            // Allows the button to show a spinner, which LoginButton_Clicked turns on and off
            // around the login call.
            LoginButton.HasActivityIndicator = true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            EmailEntry.Focus();
        }

        string Email => EmailEntry.Text?.TrimEnd(' ');
        string Password => PasswordEntry.Text;

        private async void LoginButton_Clicked(object sender, EventArgs e)
        {
            // Input that fails this check gets the same alert as a rejected login, and the server
            // is not called.
            if (IsEmailValid(Email) && !string.IsNullOrWhiteSpace(Password))
            {
                LoginButton.IsActivityIndicatorVisible = true;
                var res = await App.AppManager.UserManager.LoginUser(Email, Password);
                switch (res)
                {
                    case LoginUserResult.Failure:
                        await Alert.Show(this, Lang.LoginPage_Failed_to_login, Lang.LoginPage_Check_username_and_password, Lang.Alert_close);
                        break;
                    case LoginUserResult.NetworkError:
                        await Alert.NetworkError(this);
                        break;
                    case LoginUserResult.Success:
                        await NavToCorrectPage();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                // Hides the spinner after the alert or navigation for the result has finished.
                LoginButton.IsActivityIndicatorVisible = false;
            }
            else
            {
                await Alert.Show(this, Lang.LoginPage_Failed_to_login, Lang.LoginPage_Check_username_and_password, Lang.Alert_close);
            }
        }

        internal static async Task NavToCorrectPage()
        {
            // Users without approved agreements go to the sign-up agreement page. If
            // HasApprovedAgreements is true but CurrentUser lacks either the privacy or the terms
            // flag, no navigation happens.
            if (App.AppManager.UserManager.HasApprovedAgreements)
            {

                if (App.AppManager.UserManager.CurrentUser.PrivacyApproved && App.AppManager.UserManager.CurrentUser.TermsOfUseApproved)
                {
                    // Both callbacks ignore their argument; awaiting the call lets the fetch
                    // finish before ShowOverview runs.
                    await App.AppManager.UserProgramManager.GetUserProgram(obj => { }, obj => { });

                    await App.PageController.ShowOverview();
                }
            }
            else
            {
                App.PageController.ShowSignUpAgreementPage();
            }

        }

        private async void OnForgotPasswordClicked(object sender, EventArgs e)
        {
            // Stays disabled while the reset request and its alert run, and is re-enabled at the
            // end.
            ForgotPasswordLabel.IsEnabled = false;

            if (IsEmailValid(Email))
                try
                {
                    await App.AppManager.MainApiClient.ResetPassword(Email);
                    await DisplayAlert(Lang.LoginScreen_Reset_password, string.Format(Lang.LoginScreen_Password_reset_sent, Email), Lang.Alert_close);
                }
                catch (NetworkException)
                {
                    await DisplayAlert(Lang.NetworkErrorAlert_title, Lang.NetworkErrorAlert_text, Lang.Alert_close);
                }
                catch (RequestException exception)
                {
                    Console.WriteLine(exception);
                    App.AppManager.MixpanelManager.TrackError(exception, true);
                    await DisplayAlert(Lang.UnexpectedErrorAlert_title, Lang.UnexpectedErrorAlert_text, Lang.Alert_close);
                }
            else
                if (string.IsNullOrWhiteSpace(Email))
                await DisplayAlert(Lang.LoginScreen_Missing_e_mail, Lang.LoginScreen_Missing_email_message, Lang.Alert_close);
            else
                await DisplayAlert(Lang.Login_Wrong_e_mail_address, Lang.Login_E_mail_address_is_not_valid, Lang.Alert_close);

            ForgotPasswordLabel.IsEnabled = true;
        }

        private void EmailEntry_Completed(object sender, EventArgs e) => PasswordEntry.Focus();
        /// <summary>
        /// Pressing return in the password field runs the same login path; the handler never reads
        /// sender or args, so passing nulls is harmless.
        /// </summary>
        private void PasswordEntry_Completed(object sender, EventArgs e) => LoginButton_Clicked(null, null);


        /// <summary>
        /// Blank input fails before the regex runs. The regex ignores case and accepts either a
        /// quoted or a dotted local part, followed by either a bracketed dotted-number literal or a
        /// dotted domain name.
        /// </summary>
        public static bool IsEmailValid(string email) =>
            !string.IsNullOrWhiteSpace(email) &&
            Regex.IsMatch(
                email,
                @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                RegexOptions.IgnoreCase);
    }
}
