/*
 * Code-behind for a toolbar grid that mirrors treatment session and headset state and passes
 * button taps on to its owner. The owner calls UpdateToolbarState when session or headset state
 * changes, plus the smaller setters for title, progress, pause button and back button. Taps on the
 * chat menu, pause and back buttons are re-raised as the three internal events, with the toolbar
 * as sender. The back button and the chat menu are shown one at a time, so ShowBackButton switches
 * between them.
 */
using System;
using ValbeVel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Toolbar : Grid
    {
        /// <summary>
        /// Each event is raised with the toolbar, not the tapped button, as sender and empty args;
        /// it is null while nobody subscribes, hence the ?. in the click handlers.
        /// </summary>
        internal event EventHandler ChatMenuButtonClicked;
        internal event EventHandler StimulationPauseButtonClicked;
        internal event EventHandler BackButtonClicked;

        public Toolbar()
        {
            InitializeComponent();

            // The pause control starts hidden; only the stimulating branch of UpdateToolbarState
            // or SetPauseButtonVisibility shows it again.
            StimulationPauseButton.IsVisible = false;
            StimulationPauseButtonImage.IsVisible = false;
        }

        public async void UpdateToolbarState(TreatmentSessionController currentSession, BaseHeadset headset)
        {
            // Branch order sets priority: a continue dialogue hides the pause control even when
            // the headset could ramp up or is stimulating.
            if(currentSession.IsContinueDialogue())
            {
                StimulationPauseButton.IsVisible = false;
                StimulationPauseButtonImage.IsVisible = false;
                ToolbarCurrentRampAnimation.IsVisible = false;
            }
            else if(headset.IsRampUpAllowed())
            {
                // This branch changes the icon and enabled state but not visibility, so the play
                // icon appears only if the control is already visible.
                StimulationPauseButtonImage.Source = "resource://Flow.Forms.Resources.play.svg";
                StimulationPauseButton.IsEnabled = true;
            }
            else if(headset.IsStimulating())
            {
                StimulationTimeProgressBar.IsVisible = true;
                StimulationPauseButton.IsVisible = true;
                StimulationPauseButtonImage.IsVisible = true;

                // Tapping is blocked while ramping down; ramping up leaves the button enabled.
                StimulationPauseButton.IsEnabled = !headset.IsRampingDown;

                StimulationPauseButtonImage.Source = "resource://Flow.Forms.Resources.pause.svg";

                if(headset.IsRamping == true)
                {
                    ToolbarCurrentRampAnimation.IsVisible = true;
                    StimulationPauseButtonImage.Opacity = StimulationPauseButton.IsEnabled ? 1 : 0.5;
                    // Awaited last, so the toolbar state, the icon's opacity included, is already set
                    // before the ramp animation runs; being async void, callers cannot await it and
                    // exceptions are not returned to them.
                    await ToolbarCurrentRampAnimation.StartAnimation(headset.GetRampTimeLeft(), !headset.IsRampingDown, (float)headset.GetMeasuredCurrentRatio());
                }
            }
            else
            {
                StimulationPauseButton.IsEnabled = false;
            }

            // A disabled button is dimmed to half opacity; in the ramp case this line runs only
            // after the awaited animation completes.
            StimulationPauseButtonImage.Opacity = StimulationPauseButton.IsEnabled ? 1 : 0.5;
        }

        private void ChatMenuButton_Clicked(object sender, EventArgs e)
        {
            ChatMenuButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        private void StimulationPauseButton_Clicked(object sender, EventArgs e)
        {
            StimulationPauseButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        public void SetPauseButtonVisibility(bool value)
        {
            StimulationPauseButton.IsVisible = value;
        }

        public void EnablePauseButton(bool value)
        {
            StimulationPauseButton.IsEnabled = value;
        }

        public void UpdateTitle(string currentActivityTitle)
        {
            ToolbarTitleLabel.Text = currentActivityTitle;
        }

        /// <summary>
        /// ProgressBar.Progress is a fraction from 0 to 1, so 0.25 fills a quarter of the bar.
        /// </summary>
        public void UpdateProgress(in float currentSessionPercentDone)
        {
            StimulationTimeProgressBar.Progress = currentSessionPercentDone;
        }

        /// <summary>
        /// True shows and enables the back image, button and label and hides and disables the chat
        /// menu; false does the reverse.
        /// </summary>
        public void ShowBackButton(in bool subViewShowToolbarBackButton)
        {
            BackButtonImage.IsVisible = subViewShowToolbarBackButton;

            BackButton.IsVisible = subViewShowToolbarBackButton;
            BackButton.IsEnabled = subViewShowToolbarBackButton;

            BackLabel.IsVisible = subViewShowToolbarBackButton;
            BackLabel.IsEnabled = subViewShowToolbarBackButton;

            ChatMenuButton.IsEnabled = !subViewShowToolbarBackButton;
            ChatMenuButton.IsVisible = !subViewShowToolbarBackButton;
            ChatMenuButtonImage.IsVisible = !subViewShowToolbarBackButton;
        }

        private void BackButton_Clicked(object sender, EventArgs e)
        {
            BackButtonClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
