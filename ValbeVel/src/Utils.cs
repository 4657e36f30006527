using System;

namespace ValbeVel
{
	public static class Utils
	{
        /// <summary>
        /// The "Z" is written literally and the value is not converted, so callers must pass a UTC
        /// time.
        /// </summary>
        public static string IsoDateTimeString(DateTime datetime)
		{
			return datetime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
		}

        /// <summary>
        /// A trailing "Z" gives a UTC time, so a string from IsoDateTimeString reads back unshifted.
        /// </summary>
        public static DateTime ParseIsoDateTimeString(string str)
		{
			return DateTime.Parse(str, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
		}
	}
}
