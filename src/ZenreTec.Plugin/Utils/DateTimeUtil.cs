using System;

namespace ZenreTec.Plugin.Utils
{
    /// <summary>
    /// Платформа передаёт время в секундах от начала эпохи (UTC), iiko работает с локальным временем
    /// </summary>
    public static class DateTimeUtil
    {
        public static long GetSecondsFromDateTime(DateTime dateTime)
        {
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
        }

        public static long GetSecondsFromDateTime(DateTime? dateTime)
        {
            return dateTime.HasValue ? GetSecondsFromDateTime(dateTime.Value) : 0;
        }

        public static DateTime GetDateTimeFromTimestampUniversalUtc(long seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToLocalTime();
        }

        public static DateTime? GetDateTimeFromTimestampUniversalUtc(long? seconds)
        {
            return seconds.HasValue ? GetDateTimeFromTimestampUniversalUtc(seconds.Value) : (DateTime?)null;
        }
    }
}
