/*
 * Static settings read elsewhere: the Mixpanel project token, the App Center secret for Android,
 * and the base address of the main API.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    public static class Config
    {
        public static string MixpanelToken = "YOUR_MIXPANEL_TOKEN";
        public static string AndroidAppCenterToken = "YOUR_APPCENTER_APP_SECRET";
        public static string MainApiUrl = "https://api.treatment-service.example/";
    }
}
