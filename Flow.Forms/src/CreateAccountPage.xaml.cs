/*
 * Sign-up page that checks the entered email and password, registers the user through the app's
 * user manager, then logs in with the same credentials. On a successful login it records the
 * signup and opens the agreement page. Every other outcome shows a localized alert. The sign-up
 * button's activity indicator is shown when registration starts and hidden again after each path.
 * Pressing Enter on the email field moves focus to the password field, and pressing Enter on the
 * password field runs the same handler as the button.
 */
using ValbeVel;
using ValbeVel.Localization;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateAccountPage : BasePage
    {
        public CreateAccountPage()
        {
            InitializeComponent();
            // This only enables the indicator; its visibility is toggled by the sign-up flow.
            SignUpButton.HasActivityIndicator = true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            EmailEntry.Focus();
        }

        string Email => EmailEntry.Text?.TrimEnd(' ');
        string Password => PasswordEntry.Text;

        /// <summary>
        /// The email is checked first, then the length of the untrimmed password, so six spaces
        /// pass. An invalid email that is blank gets the missing-email alert instead of the
        /// invalid-address one.
        /// </summary>
        private async void SignUpButton_Clicked(object sender, EventArgs e)
        {
            if (LoginPage.IsEmailValid(Email))
            {
                if (PasswordEntry.Text != null &&
                    PasswordEntry.Text.Length >= 6)
                {
                    await RegisterUser();
                }
                else
                {
                    await DisplayAlert(Lang.SignUp_Wrong_password, Lang.SignUp_Password_must_be_at_least_6_characters_long, Lang.Alert_close);
                }
            }
            else if (string.IsNullOrWhiteSpace(Email))
            {
                await DisplayAlert(Lang.LoginScreen_Missing_e_mail, Lang.LoginScreen_Missing_email_message, Lang.Alert_close);
            }
            else
            {
                await DisplayAlert(Lang.SignUp_Clicked_Wrong_e_mail_address, Lang.SignUp_E_mail_address_is_not_valid, Lang.Alert_close);
            }
            // Runs after every branch, including after registration, so the indicator never stays
            // visible.
            SignUpButton.IsActivityIndicatorVisible = false;
        }

        async System.Threading.Tasks.Task RegisterUser()
        {
            SignUpButton.IsActivityIndicatorVisible = true;

            switch (await App.AppManager.UserManager.RegisterUser(Email, Password))
            {
                case RegisterUserResult.Success:
                    // The login reuses Email and Password and leaves the indicator visible until
                    // it finishes.
                    await LoginUser();
                    break;
                case RegisterUserResult.AlreadyRegistered:
                    await DisplayAlert(Lang.SignUpScreen_Failed_to_sign_up, Lang.SignUpScreen_Email_is_used, Lang.Alert_close);
                    break;
                case RegisterUserResult.Failure:
                    await DisplayAlert(Lang.SignUpScreen_Failed_to_sign_up, Lang.SignUpScreen_check_email_and_password_message, Lang.Alert_close);
                    break;
                case RegisterUserResult.NetworkError:
                    await DisplayAlert(Lang.NetworkErrorAlert_title, Lang.NetworkErrorAlert_text, Lang.Alert_close);
                    break;
                default:
                    // Only unrecognized results are tracked as errors; the named failures just
                    // alert.
                    App.AppManager.MixpanelManager.TrackError(new Exception("Sign up failed"), true);
                    await DisplayAlert(Lang.SignUpScreen_Failed_to_sign_up, Lang.SignUpScreen_Failed_to_sign_up, Lang.Alert_close);
                    break;
            }
            SignUpButton.IsActivityIndicatorVisible = false;
        }

        async System.Threading.Tasks.Task LoginUser()
        {
            switch (await App.AppManager.UserManager.LoginUser(Email, Password))
            {
                case LoginUserResult.Success:
                    App.AppManager.MixpanelManager.TrackUserSignup(App.AppManager.UserManager.CurrentUser.Id, App.AppManager.UserManager.CurrentUser.Email);
                    App.PageController.ShowSignUpAgreementPage();
                    break;
                case LoginUserResult.Failure:
                    await DisplayAlert(Lang.Login_Failed_to_login, Lang.LoginScreen_Failed_to_login_message, Lang.Alert_close);
                    break;
                case LoginUserResult.NetworkError:
                    await DisplayAlert(Lang.NetworkErrorAlert_title, Lang.NetworkErrorAlert_text, Lang.Alert_close);
                    break;
                default:
                    await DisplayAlert(Lang.Login_Failed_to_login, Lang.LoginScreen_Failed_to_login_message, Lang.Alert_close);
                    break;
            }
            SignUpButton.IsActivityIndicatorVisible = false;
        }

        void EmailEntry_Completed(object sender, EventArgs e)
        {
            PasswordEntry.Focus();
        }
        void PasswordEntry_Completed(object sender, EventArgs e)
        {
            // The handler ignores sender and args, so passing nulls is harmless.
            SignUpButton_Clicked(null, null);
        }
    }
}
