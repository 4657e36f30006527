using System.Globalization;

namespace Flow.Forms
{
    /// <summary>
    /// The device's locale, which the platform head implements and registers.
    /// </summary>
    public interface ILocalize
    {
        void SetSupportedLocale();

        CultureInfo GetCurrentCultureInfo();
    }
}
