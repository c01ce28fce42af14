/*
 * Describes one amplified SNP target by its primers, strand, chromosome span and full sequence, on
 * top of the shared TargetInfo members. The full constructor upper-cases the primers and the
 * sequence, and stores the upper-cased SequenceUtilities.GetReverseComplement result of that
 * sequence in FullTargetReverseSequence, so the two match only when set through it. That
 * constructor starts ReferenceIndex at -1, while the parameterless one leaves it at 0 and every
 * string null.
 */
using Ralnedex.Common;

namespace Belvador.Manifests.ForenSeqManifest
{
    /// <summary>
    /// Holds information about a PCR amplified Target and its targeted SNPs
    /// </summary>
    public class SNPTargetInfo : TargetInfo
    {
        public string Chromosome { get; set; }

        public int TargetStartPosition { get; set; }
        public int TargetEndPosition { get; set; }

        public string FullTargetSequence;
        public string FullTargetReverseSequence;

        public int ReferenceIndex;

        public SNPTargetInfo() { }
        public SNPTargetInfo( string ampliconID, string read1PrimerSequence, string read2PrimerSequence, bool reverseStrand, string fullTargetSequence, string chromosome, int targetStartPosition, int targetEndPosition )
        {
            AmpliconID = ampliconID;
            Read1PrimerSequence = read1PrimerSequence.ToUpperInvariant();
            Read2PrimerSequence = read2PrimerSequence.ToUpperInvariant();
            ReverseStrand = reverseStrand;
            FullTargetSequence = fullTargetSequence.ToUpperInvariant();
            FullTargetReverseSequence = SequenceUtilities.GetReverseComplement( FullTargetSequence ).ToUpperInvariant() ;
            Chromosome = chromosome;
            TargetStartPosition = targetStartPosition;
            TargetEndPosition = targetEndPosition;
            ReferenceIndex = -1;
        }
    }
}
