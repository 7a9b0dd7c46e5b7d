using System;

namespace WindowsService1
{
    public static class DateTimeExtensions
    {
        public static long ToUnixTimeMilliseconds(this DateTime dateTime)
        {
            // Unspecified kinds are taken as local time before the epoch is subtracted.
            return (long)(dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// 获取当前日期的Unix时间戳（秒级精度）
        /// </summary>
        /// <returns>Unix时间戳（从1970-01-01 00:00:00 UTC开始的秒数）</returns>
        public static long GetUnixTimestamp()
        {
            DateTime now = DateTime.Now;
            DateTime utcNow = now.ToUniversalTime();
            // Integer division truncates to whole seconds.
            return (utcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerSecond; // 621355968000000000 是 1970-01-01 的 Ticks 值
        }
    }
}
