/*
 * Converts between UTC DateTime values and Unix timestamps counted in microseconds, milliseconds
 * or seconds since 1970-01-01 UTC. Each conversion divides or multiplies tick counts by a divisor
 * from the private Precision enum. The parameterless overloads read DateTime.UtcNow. The static
 * constructor runs one round trip per precision when the type initializes.
 */
using System;

namespace HttpApiNetWrapper.EmbeddedHelpers
{
    public static class UnixTime
    {
        private enum Precision : long
        {
            /// <summary>
            /// A tick is 100 ns, so one microsecond is 10 ticks.
            /// </summary>
            Microseconds = 10,
            Milliseconds = TimeSpan.TicksPerMillisecond,
            Seconds = TimeSpan.TicksPerSecond,
        }

        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The results are discarded, so these calls only run the conversions once during type
        /// initialization.
        /// </summary>
        static UnixTime()
        {
            DateTime_From_UnixTimestamp_Microseconds(UnixTimestamp_Microseconds(UtcNowMicroseconds));
            DateTime_From_UnixTimestamp_Milliseconds(UnixTimestamp_Milliseconds(UtcNowMilliseconds));
        }

        /// <summary>
        /// Reading the clock through a timestamp and back truncates the value to whole microseconds
        /// or milliseconds.
        /// </summary>
        public static DateTime UtcNowMicroseconds => DateTime_From_UnixTimestamp_Microseconds(UnixTimestamp_Microseconds());
        public static DateTime UtcNowMilliseconds => DateTime_From_UnixTimestamp_Milliseconds(UnixTimestamp_Milliseconds());

        private static long UnixTimestampVariadicPrecision(this DateTime utc_dt, long k)
        {
            // Only Local is rejected, so an Unspecified Kind is taken as UTC.
            if (utc_dt.Kind == DateTimeKind.Local)   throw new Exception("Local");
            // Epoch.Ticks divides evenly by all three divisors, so only the date's own remainder
            // is dropped. For example, a time 2.5 s after the epoch with k = 10,000,000 gives 2.
            return utc_dt.Ticks / k - Epoch.Ticks / k;
        }

        public static long UnixTimestamp_Microseconds()
        {
            return UnixTimestamp_Microseconds(DateTime.UtcNow);
        }

        public static long UnixTimestamp_Microseconds(this DateTime utc_dt)
        {
            return   UnixTimestampVariadicPrecision(utc_dt, (long) Precision.Microseconds);
        }

        public static DateTime DateTime_From_UnixTimestamp_Microseconds(this long unix_timestamp_mcs)
        {
            // The constructor takes only ticks, so the result's Kind is Unspecified, and a sum
            // outside DateTime's range throws.
            return new DateTime(Epoch.Ticks + unix_timestamp_mcs * (long) Precision.Microseconds);
        }

        public static long UnixTimestamp_Milliseconds()
        {
            return UnixTimestamp_Milliseconds(DateTime.UtcNow);
        }

        public static long UnixTimestamp_Milliseconds(this DateTime utc_dt)
        {
            return   UnixTimestampVariadicPrecision(utc_dt, (long) Precision.Milliseconds);
        }

        public static DateTime DateTime_From_UnixTimestamp_Milliseconds(this long unix_timestamp_ms)
        {
            return new DateTime(Epoch.Ticks + unix_timestamp_ms * (long) Precision.Milliseconds);
        }

        public static long UnixTimestamp_Seconds()
        {
            return UnixTimestamp_Seconds(DateTime.UtcNow);
        }

        public static long UnixTimestamp_Seconds(this DateTime utc_dt)
        {
            return UnixTimestampVariadicPrecision(utc_dt, (long) Precision.Seconds);
        }

        public static DateTime DateTime_From_UnixTimestamp_Seconds(this long unix_timestamp_s)
        {
            return new DateTime(Epoch.Ticks + unix_timestamp_s * (long)Precision.Seconds);
        }
    }
}
