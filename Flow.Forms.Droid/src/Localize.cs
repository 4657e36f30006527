using System.Globalization;
using Flow.Forms.Droid;
using ValbeVel.Localization;

[assembly: Xamarin.Forms.Dependency(typeof(Localize))]
namespace Flow.Forms.Droid
{
    /// <summary>
    /// The device's language for the app's texts. Android keeps it as its locale, which .NET's
    /// current culture does not follow.
    /// </summary>
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            // Android writes pt_BR where .NET writes pt-BR. A locale .NET does not know falls back to
            // the neutral texts.
            try
            {
                return new CultureInfo(Java.Util.Locale.Default.ToString().Replace('_', '-'));
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }

        public void SetSupportedLocale()
        {
            Lang.Culture = GetCurrentCultureInfo();
        }
    }
}
