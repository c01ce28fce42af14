/*
 * Holds one parsed line of samtools mpileup text output and tallies the alleles found in its
 * read-bases column. CreateFromString splits the tab-separated line and rewrites the
 * reference-match symbols into explicit bases. It then passes the columns to the constructor,
 * which runs MpileupBases.Alleles once and counts each upper-cased allele. After that,
 * countReadsSupporting only reads that tally.
 */
using System;
using System.Collections.Generic;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public class Mpileup
    {
        /// <summary>
        /// Maps each upper-cased allele to its count and is filled only in the constructor. Single
        /// bases, base-plus-insertion strings and "-" are separate keys, so "A+2CG" counts under
        /// "ACG" and not under "A".
        /// </summary>
        private readonly Dictionary<String, Int32> _alleleCounts;

        public Mpileup(String chromosome, Int32 position, Char referenceBase, Int32 depth, String readBases, String readQualities)
        {
            Chromosome = chromosome;
            Position = position;
            ReferenceBase = referenceBase;
            Depth = depth;
            ReadBases = readBases;
            ReadQualities = readQualities;
            _alleleCounts = new Dictionary<String, Int32>();
            foreach (var allele in MpileupBases.Alleles(ReadBases))
            {
                if (!_alleleCounts.ContainsKey(allele))
                {
                    _alleleCounts[allele] = 0;
                }
                _alleleCounts[allele]++;
            }
        }

        public String Chromosome { get; }

        public Int32 Position { get; }

        public Char ReferenceBase { get; }

        public Int32 Depth { get; }

        public String ReadBases { get; }

        public String ReadQualities { get; }

        public static Mpileup CreateFromString(String mpileupLine)
        {
            var splitLine = mpileupLine.Split('\t');

            try
            {
                var referenceBaseLowerCase = splitLine[2].ToLower()[0];
                var referenceBaseUpperCase = splitLine[2].ToUpper()[0];
                // With reference "g", ".,A" becomes "GgA", so both reference matches count under
                // "G". A '.' or ',' that sits after '^' as a mapping quality is rewritten too, but
                // Alleles skips that character anyway.
                var readBases = splitLine[4].Replace(',', referenceBaseLowerCase).Replace('.', referenceBaseUpperCase);

                return new Mpileup(
                    splitLine[0],
                    int.Parse(splitLine[1]),
                    splitLine[2][0],
                    int.Parse(splitLine[3]),
                    readBases,
                    splitLine[5]);
            }
            catch (Exception e)
            {
                // Any failure is rethrown with the whole line attached. That includes a missing
                // column, a non-numeric position or depth, and an unexpected character raised by
                // the allele parser inside the constructor.
                throw new AggregateException($"Could not parse mpileup record: {mpileupLine}", e);
            }
        }

        // returns the number of reads that have a match to the allele
        // all alleles are normalized to uppercase
        // reference matches in the pileup are uppercase for forward reads and lowercase for reverse reads
        public int countReadsSupporting(string allele)
        {
            String upperCaseAllele = allele.ToUpper();
            if (!_alleleCounts.ContainsKey(upperCaseAllele))
            {
                return 0;
            }
            return _alleleCounts[upperCaseAllele];
        }
    }
}
