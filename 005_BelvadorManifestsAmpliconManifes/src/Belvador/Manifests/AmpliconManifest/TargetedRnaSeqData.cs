/*
 * Plain holder for a gene name, left and right exons, and a transcript ID.
 */
namespace Belvador.Manifests.AmpliconManifest
{
    internal class TargetedRnaSeqData
    {
        public string GeneName;
        public string LeftExon;
        public string RightExon;
        public string TranscriptID;
    }
}
