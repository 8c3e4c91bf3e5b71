using System;

namespace SCIM.Helpers
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// Truncates the time to a whole multiple of <paramref name="ticks"/> (by default whole minutes).
        /// </summary>
        public static DateTime RemoveSeconds(this DateTime dateTime, long ticks = TimeSpan.TicksPerMinute)
        {
            return new DateTime(dateTime.Ticks - (dateTime.Ticks % ticks), dateTime.Kind);
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC; a time of unspecified kind is taken as UTC.
        /// </summary>
        public static long ConvertDateTimetoUTCSecond(DateTime dateTime)
        {
            var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return new DateTimeOffset(utc).ToUnixTimeSeconds();
        }
    }
}
