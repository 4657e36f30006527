/*
 * Shows a program session's overview activities as a step indicator and offers one button that
 * either reopens a completed session or starts or resumes an unfinished one. The constructor binds
 * the page to the session view model, builds the indicator and hides the button when the model
 * gives no button text. A click turns on the button's activity indicator and takes the completed
 * or unfinished path. Only on success does it ask the app's page controller to show the session
 * and then close this modal; on failure it turns the indicator off so the user can try again.
 * Network and API errors become alerts and a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Flow.Forms.Views;
using ValbeVel;
using ValbeVel.Localization;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    /// <summary>
    /// A page that shows the content of a program overview session
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SessionContentPage : BasePage
    {
        /// <summary>
        /// Kept so the click handler can reach the session after construction.
        /// </summary>
        private ProgramOverviewSessionViewModel programOverviewSession;

        /// <summary>
        /// Creates an instance of <see cref="SessionContentPage"/>
        /// </summary>
        /// <param name="programOverviewSession">The program overview session whoms content to display</param>
        public SessionContentPage(ProgramOverviewSessionViewModel programOverviewSession)
        {
            InitializeComponent();
            this.programOverviewSession = programOverviewSession;
            BindingContext = programOverviewSession;
            SetSessionContent(programOverviewSession.ProgramSession.Activities);
            // With no button text the button is hidden, so the page only displays content and can
            // only be closed.
            if (!(programOverviewSession.SessionOverviewButtonText is null))
            {
                SessionContentPageButton.Text = programOverviewSession.SessionOverviewButtonText;
                SessionContentPageButton.HasActivityIndicator = true;
            }
            else
            {
                SessionContentPageButton.IsVisible = false;
            }
        }

        private void SetSessionContent(IEnumerable<ActivityModel> programSessionActivities)
        {
            // Only activities flagged for the overview become steps; for example, five activities
            // with two unflagged give three steps.
            var overviewActivities = programSessionActivities.Where(activity => activity.DisplayInOverview).ToList();
            // The numeric and boolean arguments are fixed display options passed straight to the
            // indicator, which takes its colour as a SkiaSharp colour.
            StepsIndicatorContainer.Content = new SessionStepsIndicator(overviewActivities,
                                                                        35,
                                                                        9,
                                                                        Color.White.ToSKColor(),
                                                                        12,
                                                                        true,
                                                                        false);
        }

        private async void SessionContentPageButton_Clicked(object sender, EventArgs e)
        {
            SessionContentPageButton.IsActivityIndicatorVisible = true;
            bool success;
            // A completed session is reopened by its user-session id, while an unfinished one goes
            // through start-or-resume by the program session id.
            if (programOverviewSession.ProgramSession.IsCompleted)
            {
                success = await LoadCompletedSession(programOverviewSession.ProgramSession.UserSession.Id);
            }
            else
            {
                success = await StartSession(programOverviewSession.ProgramSession.Id);
            }
            if (success)
            {
                // The session is shown before this modal is popped, so the page controller has
                // switched views when the modal closes.
                App.PageController.ShowSession();
                await Navigation.PopModalAsync();
            }
            else
            {
                SessionContentPageButton.IsActivityIndicatorVisible = false;
            }
        }

        private async Task<bool> LoadCompletedSession(string userSessionId)
        {
            SessionManager sessionManager = App.AppManager.SessionManager;
            try
            {
                // The local time zone's display name goes along with the resume; reaching the next
                // line means the call did not throw.
                await sessionManager.ResumeSession(userSessionId, TimeZoneInfo.Local.DisplayName);
                return true;
            }
            catch (NetworkException)
            {
                // After either alert the method falls through to return false.
                await DisplayAlert(ValbeVel.Localization.Lang.NetworkErrorAlert_title, ValbeVel.Localization.Lang.NetworkErrorAlert_text, ValbeVel.Localization.Lang.Alert_close);
            }
            catch (ApiClientException)
            {
                await DisplayAlert(ValbeVel.Localization.Lang.UnexpectedErrorAlert_title, ValbeVel.Localization.Lang.UnexpectedErrorAlert_text, ValbeVel.Localization.Lang.Alert_close);
            }
            return false;
        }

        private async Task<bool> StartSession(string sessionId)
        {
            SessionManager sessionManager = App.AppManager.SessionManager;
            try
            {
                // A null result means there is no earlier user session to resume, so no choice is
                // offered.
                string resumeUserSessionId = await sessionManager.GetResumableSession(sessionId);

                var resumeType = string.Empty;
                if (!(resumeUserSessionId is null))
                {
                    string cancelButtonText = string.Empty;
                    resumeType = await UserDialogs.Instance.ActionSheetAsync(ValbeVel.Localization.Lang.ResumeSessionAlert_text,
                                                                                    cancelButtonText,
                                                                                    null,
                                                                                    default,
                                                                                    ValbeVel.Localization.Lang.ResumeSessionAlert_ResumeButton_title,
                                                                                    ValbeVel.Localization.Lang.ResumeSessionAlert_RestartButton_title);
                    // The result is compared with the cancel text to detect a cancelled choice,
                    // which ends the method without creating or resuming anything.
                    if (resumeType == cancelButtonText)
                    {
                        return false;
                    }
                }
                // A new session is created when nothing can be resumed or the user picked restart;
                // picking resume reopens the earlier user session instead.
                if ((resumeUserSessionId is null) || (resumeType == ValbeVel.Localization.Lang.ResumeSessionAlert_RestartButton_title))
                {
                    Console.WriteLine("Starting session: " + sessionId);
                    await sessionManager.CreateSession(TimeZoneInfo.Local.DisplayName, sessionId);
                }
                else if (resumeType == ValbeVel.Localization.Lang.ResumeSessionAlert_ResumeButton_title)
                {
                    await sessionManager.ResumeSession(resumeUserSessionId, TimeZoneInfo.Local.DisplayName);
                }
                return true;
            }
            catch (StimulationLimitExceededException)
            {
                // Unlike the other two cases, this limit gets its own page-specific title and
                // text.
                await Alert.Show(this, Lang.SessionContentPage_Too_much_stimulation, Lang.SessionContentPage_TimeExceeded, Lang.Alert_close, null);
            }
            catch (NetworkException)
            {
                await Alert.NetworkError(this);
            }
            catch (ApiClientException)
            {
                await Alert.UnexpectedError(this);
            }
            return false;
        }

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            // The pop is started without awaiting it.
            Navigation.PopModalAsync();
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            base.LayoutChildren(x, y, width, height);
            // Half the height as corner radius gives rounded ends; a height of 40 gives a radius
            // of 20, and it is recomputed on each layout pass.
            ScheduledTimeFrame.CornerRadius = (float)ScheduledTimeFrame.Height / 2;
        }
    }
}
