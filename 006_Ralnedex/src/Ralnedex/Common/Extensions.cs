using System;
using System.Collections.Generic;

namespace Ralnedex.Common
{
    public static class Extensions
    {
        /// <summary>
        /// string.IsNullOrEmpty as an extension method, so it may be called on a null string.
        /// </summary>
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Replaces oldEnd with newEnd when the string ends with oldEnd (ignoring case); otherwise the string is returned unchanged.
        /// </summary>
        public static string ReplaceEnd(this string value, string oldEnd, string newEnd)
        {
            if (!value.EndsWith(oldEnd, StringComparison.OrdinalIgnoreCase)) return value;
            return value.Substring(0, value.Length - oldEnd.Length) + newEnd;
        }

        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }
    }
}
