using System;

namespace Belvador.SequencingFiles
{
    public static class BamUtilities
    {
        /// <summary>
        /// True when value is one of the array's elements.
        /// </summary>
        public static bool ArrayContains<T>(T[] array, T value)
        {
            return Array.IndexOf(array, value) >= 0;
        }
    }
}
