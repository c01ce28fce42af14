using System;
using Ralnedex.Common;

namespace Belvador.Manifests.RnaAmplicon
{
    public static class StrandExtensions
    {
        /// <summary>
        /// Reads a Strand column value: "Plus"/"Minus" (as the writer writes them, any case) or "+"/"-".
        /// </summary>
        public static Strand ParseStrand(this string value)
        {
            string trimmed = value.Trim();
            if (trimmed == "+" || trimmed.Equals(nameof(Strand.Plus), StringComparison.OrdinalIgnoreCase)) return Strand.Plus;
            if (trimmed == "-" || trimmed.Equals(nameof(Strand.Minus), StringComparison.OrdinalIgnoreCase)) return Strand.Minus;
            throw new RalnedexException($"Invalid strand '{value}': expected Plus, Minus, + or -");
        }
    }
}
