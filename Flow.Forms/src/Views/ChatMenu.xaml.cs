/*
 * Slide-in session menu that waits off-screen to the left inside an AbsoluteLayout and animates
 * over the chat. The constructor fills the title, background, step indicator and reading-speed
 * slider from the current session and user settings, so a session must exist before it is built.
 * AddToParent must run before Show, which casts Parent to AbsoluteLayout. Slider changes send the
 * text timeout multiplier to the chat and to user settings.
 */
using System;
using System.Threading.Tasks;
using ValbeVel;
using ValbeVel.Localization;
using FFImageLoading.Svg.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using SkiaSharp.Views.Forms;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Plugin.Multilingual;
using Xamarin.Essentials;

namespace Flow.Forms.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatMenu : Grid
    {
        public delegate void EndSessionClickedEventHandler();
        
        private double _stimulationTimeLeft;

        public SessionChatViewModel SessionChat { get; set; }

        public double MenuWidth => MenuColumn.Width.Value;

        public event EndSessionClickedEventHandler EndSessionClicked;

        public double StimulationTimeLeft
        {
            get => _stimulationTimeLeft;
            set {
                _stimulationTimeLeft = value;
                // Splits seconds into whole minutes and leftover seconds, e.g. 125.7 gives 2 and
                // 5.
                var minutes = (int)(value / 60);
                var seconds = (int)(value % 60);
                TimeLeft.Text = string.Format(Lang.ChatMenu_StimulationTimeLeft, minutes, seconds);
            }
        }

        public ChatMenu()
        {
            InitializeComponent();

            var sessionModel = App.AppManager.SessionManager.CurrentSession.UserSession.Session;
            SessionTitle.Text = sessionModel.Title;
            Background.Source = Theme.TreatmentSessionBackground(sessionModel.Type);

            // The slider runs opposite to the multiplier, mirrored across its range: with a range
            // of 0.5 to 2, a multiplier of 0.5 puts the slider at 2.
            ReadingSpeedSlider.Value = ReadingSpeedSlider.Minimum + ReadingSpeedSlider.Maximum - App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier;
        
            var activities = App.AppManager.SessionManager.CurrentSession.Activities.Where(activity => activity.DisplayInOverview).ToList();
            StepsIndicatorContainer.Content = new SessionStepsIndicator(activities, 30, 6, Color.White.ToSKColor(), (int)Theme.SessionOverviewItemFontSize);
        }

        public void AddToParent(AbsoluteLayout parent)
        {
            // X is absolute at minus the menu width, so the menu starts hidden to the left, while
            // width and height are proportional to the parent.
            parent.Children.Add(this, new Rectangle(-MenuWidth, 0, 1, 1), AbsoluteLayoutFlags.SizeProportional);
        }
        
        public async Task Show()
        {
            if (!App.AppManager.SessionManager.CurrentSession.HasStartedStimulation)
            {
                // Math.Round rounds halves to even, so 150 seconds shows 2 minutes.
                var timeLeftInMinutes = Math.Round(App.AppManager.SessionManager.CurrentSession.CalculateTimeLeft() / 60.0);
                UpdateSessionTimeLeftLabel((int)timeLeftInMinutes);
            }

            var parent = (AbsoluteLayout) Parent;
            parent.RaiseChild(this);
            IsVisible = true;
            var rectangle = new Rectangle(0, Y, Width, Height);
            await this.LayoutTo(rectangle, 250, Easing.CubicOut);
        }

        public async Task Hide()
        {
            var rectangle = new Rectangle(-MenuWidth, Y, Width, Height);
            await this.LayoutTo(rectangle, 250, Easing.CubicOut);
            IsVisible = false;
        }

        private async void OnOutsideTap(object sender, EventArgs e)
        {
            await Hide();
        }

        private void UpdateSessionTimeLeftLabel(int timeLeft)
        {
            TimeLeft.Text = string.Format(Lang.SessionOverview_TimeLeft, timeLeft);
        }

        private async void EndSessionButton_OnClicked(object sender, EventArgs e)
        {
            // Stays disabled until Hide finishes, so repeated taps during the animation cannot
            // raise the event again.
            EndSessionButton.IsEnabled = false;
            EndSessionClicked?.Invoke();
            await Hide();
            EndSessionButton.IsEnabled = true;
        }

        private void ReadingSpeedSlider_OnValueChanged(object sender, ValueChangedEventArgs e) 
        {
            // The same mirroring as in the constructor, which is its own inverse, so the saved
            // multiplier matches the slider position on the next load.
            var readingSpeedMultiplier = ReadingSpeedSlider.Minimum + ReadingSpeedSlider.Maximum - ReadingSpeedSlider.Value;

            // The chat may not be assigned yet; the setting is still saved below.
            if (null != SessionChat) {
                SessionChat.TextTimeoutMultiplier = (float) readingSpeedMultiplier;
            }

            App.AppManager.UserManager.CurrentUserSettings.TextTimeoutMultiplier = (float) readingSpeedMultiplier;
        }
    }
}
