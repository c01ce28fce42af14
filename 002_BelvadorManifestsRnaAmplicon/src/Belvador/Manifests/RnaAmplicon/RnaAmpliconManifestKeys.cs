/*
 * Holds the literal section names, header keys and target column names that the manifest reader
 * and writer share, so both sides of a round trip spell them the same way. The reader looks up
 * header keys and target columns through a word-case comparer, while section names are used as
 * written.
 */
namespace Belvador.Manifests.RnaAmplicon
{
    public static class RnaAmpliconManifestKeys
    {
        public class SectionNames
        {
            public const string Header = "Header";
            public const string Targets = "Targets";
        }

        public class HeaderKeys
        {
            public const string ManifestName = "Manifest Name";
            /// <summary>
            /// Deprecated key, read only when Manifest Format Version is absent, and rejected if it
            /// gives version 2.1 or later.
            /// </summary>
            public const string ManifestVersion = "Manifest Version";
            public const string ManifestFileVersion = "Manifest File Version";
            public const string ManifestFormatVersion = "Manifest Format Version";
            public const string BuildId = "Build ID";
            public const string GeneModelId = "Gene Model ID";
        }

        public class TargetColumns
        {
            public const string TargetId = "Target ID";
            public const string TargetType = "Target Type";
            public const string TargetNumber = "Target Number";
            public const string FullAmpliconSequence = "Full Amplicon Sequence";
            public const string TargetStart = "Target Start";
            public const string TargetLength = "Target Length";
            public const string Chromosome = "Chromosome";
            public const string Position = "Position";
            public const string Alignment = "Alignment";
            public const string Strand = "Strand";
            public const string Gene = "Gene";
            public const string TranscriptId = "Transcript ID";
            public const string Exon = "Exon";
        }
    }
}
