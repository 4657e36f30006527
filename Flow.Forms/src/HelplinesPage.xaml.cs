using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{

    public partial class HelplinesPage : BasePage
    {
        /// <summary>
        /// InitializeComponent must run before the page is shown, because it creates the grid,
        /// image, label and OpenLinkButton declared in the XAML.
        /// </summary>
        public HelplinesPage()
        {
            // create new page from xaml file, use InitializeComponent() to do it.
            InitializeComponent();
        }

        private void OpenLinkButton_Clicked(object sender, EventArgs e)
        {
            // Opens the helpline list in the system browser, outside the app.
            Device.OpenUri(new Uri("https://en.wikipedia.org/wiki/List_of_suicide_crisis_lines"));
        }
    }
}
