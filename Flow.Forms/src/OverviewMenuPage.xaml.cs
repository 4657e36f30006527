/*
 * Builds a side menu page that reports taps on its entries through one ItemTapped event, leaving
 * navigation to subscribers, and shows the installed app version.
 */
using ValbeVel;
using Localization = ValbeVel.Localization;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OverviewMenuPage : BasePage
	{
		/// <summary>
		/// Taps do nothing while no handler is attached, since each invoke below uses the
		/// null-conditional operator.
		/// </summary>
		public event TappedEventHandler ItemTapped;

		public enum OverviewMenuPageElements { YourTreatment, Helplines, Logout }
		public delegate void TappedEventHandler(OverviewMenuPageElements button);

		public OverviewMenuPage()
		{
			InitializeComponent();

			OverviewMenuPageContainer.BackgroundColor = Color.FromHex(Theme.FlowBlueColor);

			AppVersionLabel.Text = String.Format(Localization.Lang.OverviewMenuPage_Version, VersionTracking.CurrentVersion);
		}

		void YourTreatmentButton_Clicked(object sender, EventArgs e)
		{
			ItemTapped?.Invoke(OverviewMenuPageElements.YourTreatment);
		}

		void HelplinesButton_Clicked(object sender, EventArgs e)
		{
			ItemTapped?.Invoke(OverviewMenuPageElements.Helplines);
		}

		void ShopButton_Clicked(object sender, EventArgs e)
		{
			// This entry opens outside the app and raises no ItemTapped, so subscribers never
			// learn of it.
			Device.OpenUri(new Uri("https://shop.example/"));
		}

		void LogoutButton_Clicked(object sender, EventArgs e)
		{
			ItemTapped?.Invoke(OverviewMenuPageElements.Logout);
		}
	}
}
