/*
 * Holds an immutable pair of X and Y chromosome copy numbers with value equality. It converts to
 * and from karyotype strings and maps a genome's X and Y contig names to those copy numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvador.Ploidy;
using Belvador.SequencingFiles;

namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
    /// <summary>
    /// Immutable
    /// </summary>
    public class SexPloidyInfo : IEquatable<SexPloidyInfo>
    {
        /// <summary>
        /// Shared instances: the male value is one X and one Y, the female value two X and zero Y.
        /// EstimatePloidyFromBam assigns these as predictions.
        /// </summary>
        public static SexPloidyInfo NormalMale = new SexPloidyInfo(1, 1);
        public static SexPloidyInfo NormalFemale = new SexPloidyInfo(2, 0);

        public int PloidyX { get; }
        public int PloidyY { get; }

        public SexPloidyInfo(int ploidyX, int ploidyY)
        {
            // Zero is allowed, as in the female Y count; only negative counts throw.
            if (ploidyX < 0 || ploidyY < 0)
            {
                throw new ArgumentOutOfRangeException("Ploidy number cannot be negative.");
            }
            PloidyX = ploidyX;
            PloidyY = ploidyY;
        }

        /// <summary>
        /// Gets the chromosome ploidy record.
        /// </summary>
        public Dictionary<string, int> GetChromosomePloidySettings(GenomeMetadata genome)
        {
            string xChromName = genome.GetChromosomeX().Name;
            string yChromName = genome.GetChromosomeY().Name;

            // The case-insensitive comparer lets lookups such as "chrx" find an entry stored as
            // "chrX".
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { [xChromName] = this.PloidyX, [yChromName] = this.PloidyY };
        }

        /// <summary>
        /// Delegates to operator ==, which checks reference identity, then null, then both counts.
        /// </summary>
        public bool Equals(SexPloidyInfo other) => this == other;

        public static bool operator ==(SexPloidyInfo a, SexPloidyInfo b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            return a.PloidyX == b.PloidyX && a.PloidyY == b.PloidyY;
        }

        public static bool operator !=(SexPloidyInfo x, SexPloidyInfo y) => !(x == y);

        public override bool Equals(Object obj)
        {
            var other = obj as SexPloidyInfo;
            // Here == is the overloaded operator, and it handles null through ReferenceEquals
            // without recursing.
            return other == null ? false : this == other;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example for (2,0): 23*31+2 = 715, then 715*31+0 = 22165. Unchecked lets large
                // values wrap instead of throwing.
                int hash = 23;
                hash = hash * 31 + PloidyX.GetHashCode();
                hash = hash * 31 + PloidyY.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Generate ploidy info directly from a karyotype specification.  Don't do this if you can help it.
        /// </summary>
        public static SexPloidyInfo FromKaryotype(string karyotype)
        {
            string karyotypeUpper = karyotype.ToUpperInvariant();
            // Letters are counted wherever they appear and other characters are ignored, so
            // "46,XXY" gives X = 2 and Y = 1.
            int numXChroms = karyotypeUpper.Count(letter => letter == 'X');
            int numYChroms = karyotypeUpper.Count(letter => letter == 'Y');

            return new SexPloidyInfo(numXChroms, numYChroms);

        }

        /// <summary>
        /// Inverse of FromKaryotype for plain letter strings: (2,1) becomes "XXY".
        /// </summary>
        public string ToKaryotype => $"{new String('X', PloidyX)}{new String('Y', PloidyY)}";

    }

}
