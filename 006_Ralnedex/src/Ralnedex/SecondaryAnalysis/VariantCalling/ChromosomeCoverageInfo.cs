namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
    /// <summary>
    /// Contains stats about the mapping coverage
    /// </summary>
    public class ChromosomeCoverageInfo
    {
        /// <summary>
        /// Average number of mapped reads for each mapping position along the chromosome.
        /// </summary>
        public float MeanDepth;

        /// <summary>
        /// Median number of mapped reads for each mapping position along the chromosome
        /// </summary>
        public float MedianDepth;

        /// <summary>
        /// Number of reads for which Depth was calculated from. Manta GetChromDepth can sample a subset of reads
        /// when calculating the depth.
        /// </summary>
        public long SampledReads;

        /// <summary>
        /// Average alignment length for reads in this chromosome. CIGAR INDELs are included
        /// in the alignment (increasing alignment length) but SNVs are not (don't change the alignment length).
        /// </summary>
        public float MeanAlignmentLength;

        /// <summary>
        /// Number of aligned reads.
        /// </summary>
        public long AlignedReads;

        /// <summary>
        /// Total number of reads mapped to this chromosome.
        /// </summary>
        public long TotalReads;
    }
}
