/*
 * Computes where a target's own region starts and ends once the probe portions are trimmed from
 * its amplicon span. When both probes exist, strand decides which probe's tag length trims the
 * start and which trims the end. Otherwise the trim amounts come from where Sequence sits inside
 * FullAmpliconSequence.
 */
namespace Belvador.Manifests.AmpliconManifest
{
    public static class ProbeSetTargetExtensions
    {
        public static int TargetStartPosition(this ProbeSetTarget target)
        {
            if (target.ProbeA != null && target.ProbeB != null) //They're not artificial
            {
                return target.StartPosition +
                    (target.ReverseStrand ?
                        target.ProbeA.Read2Tag.Length :
                        target.ProbeB.Read1Tag.Length);
            }

            // For example, a full amplicon "AACGTT" containing Sequence "CGT" gives 2 leading and
            // 1 trailing bases. A forward target starting at 100 then begins at 102, and a reverse
            // one at 101.
            int leadingBases = target.FullAmpliconSequence.IndexOf(target.Sequence);
            int trailingBases = target.FullAmpliconSequence.Length - target.Sequence.Length - leadingBases;
            return target.StartPosition + (target.ReverseStrand ? trailingBases : leadingBases);
        }

        public static int TargetEndPosition(this ProbeSetTarget target)
        {
            if (target.ProbeA != null && target.ProbeB != null) //They're not artificial
            {
                return target.EndPosition -
                    (target.ReverseStrand ?
                        target.ProbeB.Read1Tag.Length :
                        target.ProbeA.Read2Tag.Length);
            }

            int leadingBases = target.FullAmpliconSequence.IndexOf(target.Sequence);
            int trailingBases = target.FullAmpliconSequence.Length - target.Sequence.Length - leadingBases;
            // The end trim mirrors the start: on the reverse strand the leading bases come off the
            // end.
            return target.EndPosition - (target.ReverseStrand ? leadingBases : trailingBases);
        }
    }
}
