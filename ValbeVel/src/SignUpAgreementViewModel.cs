/*
 * Lists the sign-up agreement pages as base paths with a flag for hiding them. GetUrlWithLanguage
 * appends a language segment, so "app/sign_up/warnings" with "en" gives "app/sign_up/warnings/en".
 */
using ValbeVel.Localization;

namespace ValbeVel
{
    public class SignUpAgreementViewModel
    {
        #region Data consent section data
		/// <summary>
		/// A public, static, non-readonly array shared by every caller; its order is the order in
		/// which entries are declared.
		/// </summary>
		public static SignUpAgreementViewModel[] ViewModels = new SignUpAgreementViewModel[]
		{
			new SignUpAgreementViewModel("app/sign_up/privacy", false),  // Privacy policy

            new SignUpAgreementViewModel("app/sign_up/contraindications", true), //  Contraindications

			new SignUpAgreementViewModel("app/sign_up/warnings", true),

		};
        
        #endregion
        
		public string BaseUrl { get; private set; }

		public bool HideForNoneStimulation { get; private set; }

        public SignUpAgreementViewModel(
			   string baseUrl, bool hideForNoneStimulation)
        {
			BaseUrl = baseUrl;

			HideForNoneStimulation = hideForNoneStimulation;
        }

		public string GetUrlWithLanguage(string language)
		{
			return $"{BaseUrl}/{language}";
		}

    }
}
