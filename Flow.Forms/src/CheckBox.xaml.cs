/*
 * A Grid-based toggle whose checked state flips each time the button declared in its XAML markup
 * is clicked. Every state change, whether by click or by code, recolors the background view to
 * show it.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckBox : Grid
    {
        bool isChecked;

        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                // The setter repaints on every assignment, even when the value does not change, so
                // assigning IsChecked from code keeps the color in step.
                isChecked = value;
                UpdateImage();
            }
        }

        public int Value { get; set; }

        public Button Button { get { return CheckButton; } }

        public CheckBox()
        {
            InitializeComponent();
            CheckButton.Clicked += CheckButton_Clicked;
        }

        void CheckButton_Clicked(object sender, EventArgs e)
        {
            // Going through the property rather than the field makes the click also update the
            // background color.
            IsChecked = !IsChecked;
        }

        void UpdateImage()
        {
            if (IsChecked)
            {
                BackgroundView.BackgroundColor = Color.FromHex("E8B41F");
            }
            else
            {
                BackgroundView.BackgroundColor = Color.FromHex("cccccc");
            }
        }
    }
}
