namespace Belvador.Manifests.ForenSeqManifest
{
    /// <summary>
    /// Holds information about a specific PCR amplified locus and its targeted SNPs or STR alleles
    /// </summary>
    public abstract class TargetInfo
    {
        /// <summary>
        /// Shared by SNP and STR targets. The subclass constructors store both primer sequences
        /// upper-cased.
        /// </summary>
        public string AmpliconID { get; set; }
        public string Read1PrimerSequence { get; set; }
        public string Read2PrimerSequence { get; set; }
        public bool ReverseStrand { get; set; }
    }
}
