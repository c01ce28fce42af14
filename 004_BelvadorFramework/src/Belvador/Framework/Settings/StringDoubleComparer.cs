using System;
using System.Collections.Generic;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Compares pairs of strings, each part ignoring case.
    /// </summary>
    internal class StringDoubleComparer : IEqualityComparer<(string, string)>
    {
        private static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

        public bool Equals((string, string) x, (string, string) y)
        {
            return Comparer.Equals(x.Item1, y.Item1) && Comparer.Equals(x.Item2, y.Item2);
        }

        public int GetHashCode((string, string) obj)
        {
            return HashCode.Combine(obj.Item1 == null ? 0 : Comparer.GetHashCode(obj.Item1),
                obj.Item2 == null ? 0 : Comparer.GetHashCode(obj.Item2));
        }
    }
}
