using System;
using System.Globalization;

namespace SelbeRia
{
    public static class DateTimeExt
    {
        // ISO 8601 in UTC, as JSON readers take it back as a date
        public static string ToJSONTime(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
