/*
 * XAML markup extension that resolves its Text as a key in the Lang resources, using the device
 * culture on iOS and Android and the default lookup culture elsewhere.
 */
using System;
using System.Globalization;
using System.Reflection;
using ValbeVel.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Flow.Forms
{
    [ContentProperty ("Text")]
    public class TranslateExtension : IMarkupExtension
    {
       /// <summary>
       /// Lazy builds one ResourceManager on first lookup and shares it across all instances.
       /// </summary>
       private static readonly Lazy <System.Resources.ResourceManager> ResMgr =
            new Lazy <System.Resources.ResourceManager> (
                () => new System.Resources.ResourceManager (ResourceId,
                    typeof(Lang).GetTypeInfo().Assembly));

        /// <summary>
        /// Left null on other platforms, in which case ResourceManager uses the current UI culture.
        /// </summary>
        readonly CultureInfo? ci;
        const string ResourceId = "ValbeVel.Localization.Lang";
        
        public TranslateExtension ()
        {
            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android) {
                // Get culture based on locale of device. Not crucial to depend on, in case it fails.
                ci = DependencyService.Get <ILocalize> ().GetCurrentCultureInfo ();
            }
        }
        
        public string Text { get; set; }

        public object ProvideValue (IServiceProvider serviceProvider)
        {
            if (Text == null) {
                // A missing key gives an empty string rather than null.
                return "";
            }

            string translation = ResMgr.Value.GetString (Text, this.ci);
            // A key with no resource entry is displayed as the key text itself.
            if (translation == null) {
                translation = Text;
            }
            
            return translation;
        }
    }
}
