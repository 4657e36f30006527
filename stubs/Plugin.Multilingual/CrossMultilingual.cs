// Stand-in for Plugin.Multilingual: the app's culture, which is the current UI culture until set.
using System.Globalization;

namespace Plugin.Multilingual
{
    public static class CrossMultilingual
    {
        public static Multilingual Current { get; } = new Multilingual();
    }

    public class Multilingual
    {
        CultureInfo culture;

        public CultureInfo CurrentCultureInfo
        {
            get => culture ?? CultureInfo.CurrentUICulture;
            set => culture = value;
        }
    }
}
