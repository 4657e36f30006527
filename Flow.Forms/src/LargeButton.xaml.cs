/*
 * Wraps a button in a rounded Frame that owns the visible background, so the normal, pressed and
 * disabled looks all come from swapping the Frame's BackgroundColor. Setting NormalBackgroundColor
 * also works out the pressed shade, and IsEnabled switches the Frame and the inner button together
 * while picking the normal or disabled color. An activity indicator is created the first time it
 * is asked for and centred in the inner layout. Showing it blanks the text and disables the button
 * until it is hidden again.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Flow.Forms
{
    public partial class LargeButton : Frame
    {
        // Colors
        private static readonly Color DefaultBackgroundColor = (Color)Application.Current.Resources["LargeButtonBackgroundColor"];
        /// <summary>
        /// These colors are read from Application.Current.Resources once, when the type is first
        /// used, so the keys must already be in the app's resources by then.
        /// </summary>
        private static readonly Color DefaultDisabledBackgroundColor = (Color)Application.Current.Resources["LargeButtonDisabledBackgroundColor"];
        private static readonly Color ActivityIndicatorColor = (Color)Application.Current.Resources["FlowBlueColor"];

        // Sizes
        private static readonly int ActivityIndicatorSize = 30;

        // Private
        private string savedText;
        private Color pressedBackgroundColor;
        private Color normalBackgroundColor;

        // Events
        public event EventHandler Clicked;
        public event EventHandler Released;
        public event EventHandler Pressed;

        // Public Properties
        public ActivityIndicator ActivityIndicator { get; private set; } = null;
        public string Text
        {
            get => InnerButton.Text;
            set => InnerButton.Text = value;
        }
        public new bool IsEnabled
        {
            get => base.IsEnabled;
            set
            {
                base.IsEnabled = value;
                InnerButton.IsEnabled = value;
                // Setting IsEnabled repaints straight away, but a later change to
                // DisabledBackgroundColor only shows on the next set.
                base.BackgroundColor = value ? NormalBackgroundColor : DisabledBackgroundColor;
            }
        }
        public bool HasActivityIndicator
        {
            get { return ActivityIndicator != null; }
            set
            {
                if (value && ActivityIndicator == null)
                {
                    // The indicator is built only once, and setting false never removes it, so the
                    // getter stays true after that.
                    SetupActivityIndicator();
                }
            }
        }
        public bool IsActivityIndicatorVisible
        {
            get
            { return ActivityIndicator != null && ActivityIndicator.IsRunning; }
            set
            {
                if (value)
                {
                    // This creates the indicator if it is missing, so the lines below can use it
                    // without a null check.
                    HasActivityIndicator = true;
                    // The label is saved and blanked so it does not draw over the spinner. It is
                    // restored when the spinner is hidden; a spinner already shown keeps the saved one.
                    if (!ActivityIndicator.IsRunning)
                        savedText = Text;
                    Text = "";
                    IsEnabled = false;
                    ActivityIndicator.IsRunning = true;
                    ActivityIndicator.IsVisible = true;
                }
                else
                {
                    // If the spinner was never shown, savedText is null and the current text is
                    // left unchanged.
                    if (savedText != null)
                    {
                        Text = savedText;
                    }
                    // Hiding always re-enables the button, whatever state it was in before the
                    // spinner was shown.
                    IsEnabled = true;
                    if (ActivityIndicator != null)
                    {
                        ActivityIndicator.IsRunning = false;
                        ActivityIndicator.IsVisible = false;
                    }
                }
            }
        }
        public Color NormalBackgroundColor
        {
            get { return normalBackgroundColor; }
            set
            {
                normalBackgroundColor = value;
                // The pressed shade is fixed here. With the default -0.05, a color at luminosity
                // 0.60 presses to 0.55.
                pressedBackgroundColor = value.AddLuminosity(PressedLuminosityChange);
                if (IsEnabled) // Update current background color if enabled
                {
                    base.BackgroundColor = normalBackgroundColor;
                }
            }
        }
        /// <summary>
        /// This is read only when NormalBackgroundColor is set. The constructor sets the color
        /// after this initializer runs, so a later change needs the color to be set again.
        /// </summary>
        public double PressedLuminosityChange = -0.05;
        public Color DisabledBackgroundColor = DefaultDisabledBackgroundColor;

        // Initialize
        public LargeButton()
        {        
            InitializeComponent();

            // Set default background color
            NormalBackgroundColor = DefaultBackgroundColor;
        }

        // Controls rounded corners in Android
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // The cast applies to height before the division, so a height of 45.7 gives 45 / 2 =
            // 22 in integer arithmetic, which rounds the ends fully.
            CornerRadius = (int)height / 2;

            base.LayoutChildren(x, y, width, height);
        }

        // Event handling
        private void InnerButton_Clicked(object sender, EventArgs e)
        {
            // The inner button is passed on as the sender, not this LargeButton.
            Clicked?.Invoke(sender, e);
        }

        private void InnerButton_Pressed(object sender, EventArgs e)
        {
            // Change background to pressed color, leave the inner button transparent at all times. Makes
            // sure we don't interfere with the background color at all
            base.BackgroundColor = pressedBackgroundColor;
            Pressed?.Invoke(sender, e);
        }

        private void InnerButton_Released(object sender, EventArgs e)
        {
            // Change background to unpressed color
            base.BackgroundColor = NormalBackgroundColor;
            Released?.Invoke(sender, e);
        }

        // Util
        private void SetupActivityIndicator()
        {
            // Create it
            ActivityIndicator = new ActivityIndicator()
            {
                IsRunning = false,
                IsVisible = false,
                Color = ActivityIndicatorColor
            };
            // Display it
            AbsoluteLayout.SetLayoutBounds(ActivityIndicator, new Rectangle(0.5, 0.5, ActivityIndicatorSize, ActivityIndicatorSize));
            // PositionProportional makes 0.5, 0.5 centre the indicator while its 30 by 30 size
            // stays in absolute units.
            AbsoluteLayout.SetLayoutFlags(ActivityIndicator, AbsoluteLayoutFlags.PositionProportional);
            InnerAbsoluteLayout.Children.Add(ActivityIndicator);
        }
    }

    public class LargeButtonInnerButton : Button
    {
        // Needed to allow XAML styling
    }

}
