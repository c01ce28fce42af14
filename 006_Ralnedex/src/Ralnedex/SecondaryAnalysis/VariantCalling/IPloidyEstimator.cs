using System.Collections.Generic;
using Ralnedex.Common.FileSystem;
using Belvador.SequencingFiles;

namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
    /// <summary>
    /// Predicts sex ploidy from BAM coverage and reports per-chromosome coverage.
    /// </summary>
    public interface IPloidyEstimator
    {
        /// <summary>
        /// Examines coverage statistics of Bam file to predict sex ploidy information.
        /// </summary>
        void EstimatePloidyFromBam(IDirectoryLocation workingDirectory, string bamPath, SamplePloidyInfo info,
            GenomeMetadata genome, Dictionary<string, List<Interval>> parIntervals);

        /// <summary>
        /// Returns an entry for every contig of the genome, keyed by contig name.
        /// </summary>
        Dictionary<string, ChromosomeCoverageInfo> GetCoverageByChromsome(IDirectoryLocation workingDirectory, string bamPath,
            GenomeMetadata genome);
    }
}
