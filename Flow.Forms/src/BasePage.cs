/*
 * Base for content pages: turns on iOS safe-area insets when constructed and logs every appearance
 * to Mixpanel under the concrete page's type name.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Flow.Forms
{
    public abstract class BasePage : ContentPage
    {
        protected BasePage()
        {
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();
            App.AppManager.MixpanelManager.TrackViewShown(GetType().Name);
        }
    }
}
