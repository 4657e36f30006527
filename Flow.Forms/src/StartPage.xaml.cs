/*
 * Start screen that hides its navigation bar and pushes the login or account-creation page when
 * the matching button is clicked.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Flow.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class StartPage : BasePage
	{
		public StartPage()
		{
			InitializeComponent();
			NavigationPage.SetHasNavigationBar(this, false);
		}


		void LoginButton_Clicked(object sender, EventArgs e)
		{
			// The push is not awaited, so the handler returns before navigation completes.
			Navigation.PushAsync(new LoginPage());
		}


		void CreateAccountButton_Clicked(object sender, EventArgs e)
		{
			Navigation.PushAsync(new CreateAccountPage());
		}

	}
}
