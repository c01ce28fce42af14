/*
 * Looks up a genome's X and Y sequences under either naming style: first the bare name such as
 * "X", then the same name with a "chr" prefix. The Try methods report absence through their
 * boolean result, and the out value is then null. The Get methods go through FindSequence and
 * throw ArgumentException naming both spellings.
 */
using System;
using Belvador.SequencingFiles;

namespace Belvador.Ploidy
{
    public static class GenomeMetadataExtensions
    {
        public static bool TryGetChromosomeX(this GenomeMetadata genome, out GenomeMetadata.SequenceMetadata chrX)
        {
            return TryFindSequence(genome, "X", out chrX);
        }

        public static bool TryGetChromosomeY(this GenomeMetadata genome, out GenomeMetadata.SequenceMetadata chrY)
        {
            return TryFindSequence(genome, "Y", out chrY);
        }

        public static GenomeMetadata.SequenceMetadata GetChromosomeX(this GenomeMetadata genome)
        {
            return FindSequence(genome, "X");
        }

        public static GenomeMetadata.SequenceMetadata GetChromosomeY(this GenomeMetadata genome)
        {
            return FindSequence(genome, "Y");
        }

        private static GenomeMetadata.SequenceMetadata FindSequence(GenomeMetadata genome, string nameWithoutChr)
        {
            GenomeMetadata.SequenceMetadata sequence;
            if (!TryFindSequence(genome, nameWithoutChr, out sequence))
                throw new ArgumentException($"Genome does not have a sequence named 'chr{nameWithoutChr}' or '{nameWithoutChr}'");
            return sequence;
        }

        private static bool TryFindSequence(GenomeMetadata genome, string nameWithoutChr, out GenomeMetadata.SequenceMetadata sequence)
        {
            // The bare name is tried first, so if a genome holds both "Y" and "chrY", the bare one
            // is returned.
            sequence = genome.GetSequence(nameWithoutChr);
            if (sequence == null)
                sequence = genome.GetSequence($"chr{nameWithoutChr}");

            return sequence != null;
        }
    }
}
