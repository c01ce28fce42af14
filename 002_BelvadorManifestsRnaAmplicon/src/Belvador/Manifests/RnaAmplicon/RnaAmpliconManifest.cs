using System;
using Ralnedex.Common.FileSystem;

namespace Belvador.Manifests.RnaAmplicon
{
    /// <summary>
    /// An RNA amplicon manifest: the [Header] settings and the [Targets] rows.
    /// </summary>
    public class RnaAmpliconManifest
    {
        public RnaAmpliconManifest(RnaAmpliconManifestHeader header, RnaAmpliconTarget[] targets)
        {
            Header = header;
            Targets = targets;
        }

        public RnaAmpliconManifestHeader Header { get; }
        public RnaAmpliconTarget[] Targets { get; }

        /// <summary>
        /// The file the manifest was read from.
        /// </summary>
        public IFileLocation Filename { get; set; }

        public class RnaAmpliconManifestHeader
        {
            public RnaAmpliconManifestHeader(string manifestName, string manifestFileVersion, Version manifestFormatVersion,
                string buildId, string geneModelId)
            {
                ManifestName = manifestName;
                ManifestFileVersion = manifestFileVersion;
                ManifestFormatVersion = manifestFormatVersion;
                BuildID = buildId;
                GeneModelID = geneModelId;
            }

            public string ManifestName { get; }
            /// <summary>
            /// "unknown version" when a manifest below format 2.1 was read.
            /// </summary>
            public string ManifestFileVersion { get; }
            /// <summary>
            /// The version read; the writer always writes its own current version instead.
            /// </summary>
            public Version ManifestFormatVersion { get; }
            public string BuildID { get; }
            public string GeneModelID { get; }
        }
    }
}
