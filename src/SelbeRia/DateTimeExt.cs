using System;

namespace SelbeRia
{
    public static class DateTimeExt
    {
        public static long ToUnixUTCTime(this DateTime d)
        {
            return (long)d.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static long ToUnixTime(this DateTime d)
        {
            return (long)d.ToLocalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static DateTime FromUnixTimeToLocal(long value)
        {
            DateTime dtBase = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dtBase = dtBase.AddMilliseconds(value);
            return dtBase.ToLocalTime();
        }

        public static DateTime FromUnixTimeToUTC(long value)
        {
            DateTime dtBase = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dtBase = dtBase.AddMilliseconds(value);
            return dtBase.ToUniversalTime();
        }
    }
}
