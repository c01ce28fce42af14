namespace Belvador.Manifests.RnaAmplicon
{
    /// <summary>
    /// Gene, exon and transcript of a segment; each may be null.
    /// </summary>
    public class GeneInformation
    {
        /// <summary>
        /// Note the order: gene, exon, transcript (the file's column order is Gene, Transcript ID, Exon).
        /// </summary>
        public GeneInformation(string geneName, string exon, string transcriptId)
        {
            GeneName = geneName;
            Exon = exon;
            TranscriptID = transcriptId;
        }

        public string GeneName { get; }
        public string Exon { get; }
        public string TranscriptID { get; }
    }
}
