using Belvador.SequencingFiles;

namespace Belvador.Manifests.AmpliconManifest
{
    /// <summary>
    /// One row of [Targets]: an amplicon between ProbeA and ProbeB. Positions are 1-based and
    /// inclusive and cover the probes too.
    /// </summary>
    public class ProbeSetTarget
    {
        /// <summary>
        /// Unique name in the manifest, such as "A", "A.2" or "A.B.1".
        /// </summary>
        public string Name;
        public string AssayID;
        public string AmpliconID;
        public string GeneName;
        /// <summary>
        /// The "Target Number" column.
        /// </summary>
        public int Index;
        public string Chromosome;
        public int StartPosition;
        public int EndPosition;
        /// <summary>
        /// The "Probe Strand" column is "-".
        /// </summary>
        public bool ReverseStrand;
        /// <summary>
        /// The insert between the probes, upper case.
        /// </summary>
        public string Sequence;
        public string ReverseSequence;
        /// <summary>
        /// The whole amplicon, probes included.
        /// </summary>
        public string FullAmpliconSequence;
        public string FullReverseSequence;
        /// <summary>
        /// How the amplicon aligns to the reference; null when it aligns without gaps.
        /// </summary>
        public CigarAlignment ReferenceAlignment;
        public string Species;
        public string BuildID;
        public string SoftClipReadDirection;
        public int SoftClipUpstream;
        public int SoftClipDownstream;
        /// <summary>
        /// 0-based start of the target in the pseudogenome.
        /// </summary>
        public int ConcatenatedOffset;
        public AmpliconManifest Manifest;
        /// <summary>
        /// May be null for targets without probes.
        /// </summary>
        public ProbeSet ProbeA;
        public ProbeSet ProbeB;
    }
}
