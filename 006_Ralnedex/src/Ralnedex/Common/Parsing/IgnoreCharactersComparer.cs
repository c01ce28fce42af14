using System.Collections.Generic;
using System.Linq;

namespace Ralnedex.Common.Parsing
{
    /// <summary>
    /// Compares strings ignoring case and every character that is not a letter or digit.
    /// </summary>
    public class IgnoreCharactersComparer : IEqualityComparer<string>
    {
        /// <summary>
        /// Word and case insensitive: "Build ID", "buildid" and "Build_Id" are equal.
        /// </summary>
        public static readonly IgnoreCharactersComparer WordCaseComparer = new IgnoreCharactersComparer();

        private IgnoreCharactersComparer()
        {
        }

        private static string Normalize(string value)
        {
            return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        public bool Equals(string x, string y)
        {
            if (x == null || y == null) return x == y;
            return Normalize(x) == Normalize(y);
        }

        public int GetHashCode(string value)
        {
            return Normalize(value).GetHashCode();
        }
    }
}
