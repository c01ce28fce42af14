using System.Collections.Generic;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.SequencingFiles;
using Belvador.SequencingFiles.Vcf;

namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
    /// <summary>
    /// Covers ploidy estimation, PAR lookup and VCF ploidy correction for samples.
    /// </summary>
    public interface IPloidyCorrector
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

        /// <summary>
        /// Lists the pseudoautosomal regions for a genome.
        /// </summary>
        Dictionary<string, List<Interval>> GetParRegions(GenomeMetadata genome);

        /// <summary>
        /// Gets PARs for multiple genomes concurrently.
        /// </summary>
        Dictionary<GenomeMetadata, Dictionary<string, List<Interval>>> GetParRegions(ISet<GenomeMetadata> genomes);

        /// <summary>
        /// Obtains PARs from a FASTA file.
        /// </summary>
        Dictionary<string, List<Interval>> GetParRegionsFromFasta(string fastaPath);
        /// <summary>
        /// Builds VCF header lines describing the sample's ploidy, with an optional suffix on the
        /// sample ID.
        /// </summary>
        List<string> GetPloidyHeaderLines(SamplePloidyInfo info, string sampleIdSuffix = "");

        /// <summary>
        /// Applies ploidy correction to a single VCF file.
        /// </summary>
        void ProcessVcfFile(string vcfPath, SamplePloidyInfo info, Dictionary<string, List<Interval>> parRegions, GenomeMetadata genome);

        /// <summary>
        /// The same correction as the path overload, but output goes through the supplied line
        /// handler instead of a file.
        /// </summary>
        void ProcessVcfFile(VcfReader reader, SamplePloidyInfo info,
            Dictionary<string, List<Interval>> parIntervals, PloidyCorrector.WritelineHandler writeline,
            GenomeMetadata genome);

        /// <summary>
        /// Modify sample ploidy information such that if the sample does not have any ploidy information provided,
        /// pick the more-likely sample ploidy based on sex chromosome features
        /// </summary>
        SampleSet<SamplePloidyInfo> UpdateSamplePloidyInfoWithPredictedPloidy(IDirectoryLocation workingDirectory,
            SampleSet<Bam> bams, SampleSet<GenomeMetadata> genomes, SampleSet<SamplePloidyInfo> ploidyInfos);

        /// <summary>
        /// Reads a VCF file and applies ploidy and PAR correction.
        /// Stores the calls and the VCF header.
        /// Performs additional preparation for amplicon samples.
        /// </summary>
        Vcf UpdateVcfWithPloidy(SamplePloidyInfo info, string genomeVcfPath, string sampleIdForSuffix = "");
        /// <summary>
        /// Writes a VCF using one sex ploidy per sample.
        /// </summary>
        void WritePloidyVcfFile(Vcf vcf, SampleSet<SexPloidyInfo> samplePloidies,
            GenomeMetadata genome);
    }
}
