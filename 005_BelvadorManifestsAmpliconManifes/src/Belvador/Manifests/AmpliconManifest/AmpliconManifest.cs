using System.Collections.Generic;
using Belvador.SequencingFiles;

namespace Belvador.Manifests.AmpliconManifest
{
    /// <summary>
    /// An amplicon manifest in memory: its header, probes, targets in file order, and the
    /// [Intervals] rows merged per chromosome.
    /// </summary>
    public class AmpliconManifest
    {
        /// <summary>
        /// The manifest's file name; the pseudogenome is written as "{Name}.fa".
        /// </summary>
        public string Name;
        public string PrettyName;
        public HeaderSection HeaderSection = new HeaderSection();
        public ProbeSet[] Probes;
        public ProbeSetTarget[] Targets;
        /// <summary>
        /// Chromosome to its merged 1-based inclusive intervals; empty when the file has none.
        /// </summary>
        public Dictionary<string, List<Interval>> Intervals = new Dictionary<string, List<Interval>>();
        /// <summary>
        /// "{chromosome}:{1-based position}" to the 0-based offset in the pseudogenome.
        /// </summary>
        public Dictionary<string, int> PositionMapping;
        /// <summary>
        /// Length of the pseudogenome sequence, padding included.
        /// </summary>
        public int PseudogenomeLength;
    }
}
