using System.Collections.Generic;

namespace Belvador.Manifests.AmpliconManifest
{
    /// <summary>
    /// One row of [Probes]: a pair of oligos (ULSO and DLSO) and the targets that use them.
    /// </summary>
    public class ProbeSet
    {
        /// <summary>
        /// The probe's ID ("Target ID"; "Assay ID" in targeted RNA manifests).
        /// </summary>
        public string LocusID;
        public string Species;
        public string BuildID;
        public string SubmittedSequence;
        public string Chromosome;
        public int StartPosition;
        public int EndPosition;
        /// <summary>
        /// The "Strand" column is "-".
        /// </summary>
        public bool SubmittedSequenceReverseStrand;
        /// <summary>
        /// The "Probe Strand" column is "-".
        /// </summary>
        public bool ReverseStrand;
        /// <summary>
        /// The ULSO sequence, upper case.
        /// </summary>
        public string Read2Tag;
        /// <summary>
        /// The reverse complement of the DLSO sequence, upper case.
        /// </summary>
        public string Read1Tag;
        public string GeneId;
        /// <summary>
        /// The targets that use this probe as ProbeA or ProbeB, each listed once.
        /// </summary>
        public List<ProbeSetTarget> Targets = new List<ProbeSetTarget>();
    }
}
