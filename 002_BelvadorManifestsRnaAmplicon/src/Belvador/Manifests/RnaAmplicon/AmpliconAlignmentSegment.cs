using Belvador.SequencingFiles;

namespace Belvador.Manifests.RnaAmplicon
{
    /// <summary>
    /// One aligned piece of an amplicon on the genome.
    /// </summary>
    public class AmpliconAlignmentSegment
    {
        /// <param name="position">0-based (the file holds it 1-based).</param>
        /// <param name="geneInfo">Null when the row names no gene, exon or transcript.</param>
        public AmpliconAlignmentSegment(string chromosome, int position, CigarAlignment alignment, Strand strand,
            GeneInformation geneInfo)
        {
            Chromosome = chromosome;
            Position = position;
            Alignment = alignment;
            Strand = strand;
            GeneInformation = geneInfo;
        }

        public string Chromosome { get; }
        /// <summary>
        /// 0-based.
        /// </summary>
        public int Position { get; }
        public CigarAlignment Alignment { get; }
        public Strand Strand { get; }
        /// <summary>
        /// May be null.
        /// </summary>
        public GeneInformation GeneInformation { get; }
    }
}
