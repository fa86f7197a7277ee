/*
 * Holds small helpers for strings, time and sequences. Format strings use the invariant culture,
 * and the current time comes from the local clock with its offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NORSAREL.Foundation.Sys
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);

        /// <summary>
        /// Only "" becomes null. Whitespace-only strings are returned unchanged.
        /// </summary>
        public static string ToNullIfEmpty(this string value) => string.IsNullOrEmpty(value) ? null : value;

        /// <summary>
        /// The invariant culture keeps output independent of the machine's culture, so 1.5 always
        /// prints as "1.5".
        /// </summary>
        public static string FormatWith(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        /// <summary>
        /// A null value throws ArgumentNullException from Encoding.GetBytes.
        /// </summary>
        public static byte[] GetBytesOfUTF8(this string value) => Encoding.UTF8.GetBytes(value);
    }

    public static class Time
    {
        /// <summary>
        /// This is local time with its UTC offset, and two readings may differ in offset across a
        /// daylight-saving change.
        /// </summary>
        public static DateTimeOffset Now => DateTimeOffset.Now;

        /// <summary>
        /// Uses a 24-hour clock with milliseconds and the offset, for example 13:05:09.042 +02:00
        /// after the date.
        /// </summary>
        public static string ToReadableString(this DateTimeOffset time) => time.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture);

        public static TimeSpan Minutes(this int minutes) => TimeSpan.FromMinutes(minutes);
    }

    public static class Resource
    {
        public const string Argument_EmptyOrNullString = "The argument '{0}' can not be null or an empty string.";
    }
}

namespace NORSAREL.Foundation.Sys.Collections.Generic
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Any() stops after the first item, so a lazy sequence is enumerated at most one step.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> source) => !source.IsNullOrEmpty();

        /// <summary>
        /// The action runs on each item in order. An exception from the action stops the loop at
        /// that item.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
