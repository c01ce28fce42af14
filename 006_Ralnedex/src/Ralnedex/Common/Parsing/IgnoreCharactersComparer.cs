using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralnedex.Common.Parsing
{
    /// <summary>
    /// Compares strings after dropping the characters it ignores, optionally ignoring case too.
    /// </summary>
    public class IgnoreCharactersComparer : IEqualityComparer<string>
    {
        /// <summary>
        /// Word and case insensitive: "Build ID", "buildid" and "Build_Id" are equal.
        /// </summary>
        public static readonly IgnoreCharactersComparer WordCaseComparer = new IgnoreCharactersComparer(c => !char.IsLetterOrDigit(c), true);

        private readonly Func<char, bool> _ignore;
        private readonly bool _ignoreCase;

        public IgnoreCharactersComparer(Func<char, bool> ignore, bool ignoreCase)
        {
            _ignore = ignore;
            _ignoreCase = ignoreCase;
        }

        private string Normalize(string value)
        {
            var kept = new string(value.Where(c => !_ignore(c)).ToArray());
            return _ignoreCase ? kept.ToUpperInvariant() : kept;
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
