using System;
using System.Globalization;

namespace TorriZa.Licensing
{
    public static class LicenseTime
    {
        /// <summary>ISO-8601 text from the API to a UTC DateTime; text without an offset is taken as UTC.</summary>
        public static DateTime ParseUtc(string text)
        {
            return DateTime.Parse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
