/*
 * Walks the user through a chain of agreement pages, one per entry in
 * SignUpAgreementViewModel.ViewModels, each showing its document in a web view. The user must tick
 * the accept checkbox to enable Next. Next pushes a new page for the following index, and on the
 * last entry it saves the agreements and moves to the treatment overview.
 */
using System;
using ValbeVel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SignUpAgreementPage : BasePage
	{
		readonly int currentAgreementPageNumber;

		public SignUpAgreementPage(int pageNumber = 0)
		{
			InitializeComponent();

			// Stays disabled until the checkbox is ticked, which
			// AcceptPolicyCheckBox_CheckedChanged tracks.
			NextButton.IsEnabled = false;

			currentAgreementPageNumber = pageNumber;
			// pageNumber must be a valid index into ViewModels, since the default 0 opens the
			// first agreement.
			WebView.Source = App.AppManager.ApiUrlBase + SignUpAgreementViewModel.ViewModels[currentAgreementPageNumber].GetUrlWithLanguage(App.AppManager.Language);
			WebView.Navigated += WebView_Navigated;

		}

		async void WebView_Navigated(object sender, WebNavigatedEventArgs e)
		{
			// The checkbox label takes the loaded document's title, so it names whichever
			// agreement is shown.
			CheckBoxLabel.Text = await WebView.EvaluateJavaScriptAsync("document.title");
		}

		void OnCheckBoxLabelClicked(object sender, EventArgs e)
		{
			AcceptPolicyCheckBox.IsChecked = !AcceptPolicyCheckBox.IsChecked;
		}

		async void NextButton_OnClicked(object sender, EventArgs e)
		{
			if (AcceptPolicyCheckBox.IsChecked)
			{
				// With three agreements, pages 0 and 1 push the next page and page 2 saves.
				if (currentAgreementPageNumber < SignUpAgreementViewModel.ViewModels.Length - 1)
				{
					await Navigation.PushAsync(new SignUpAgreementPage(currentAgreementPageNumber + 1));
				}
				else
				{
					NextButton.IsActivityIndicatorVisible = true;
					// A failed save keeps the user here, told so, to tap Next again.
					if (await App.AppManager.UserManager.SetAgreements())
					{
						App.PageController.ShowTreatmentOverviewPage();
					}
					else
					{
						NextButton.IsActivityIndicatorVisible = false;
						await Alert.UnexpectedError(this);
					}
				}
			}
		}

		void AcceptPolicyCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			NextButton.IsEnabled = AcceptPolicyCheckBox.IsChecked;
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning true swallows the hardware back button, so the user cannot back out of the
			// chain.
			return true;
		}
	}
}
