/*
 * Extracts the reads of a genomic region from each sample's BAM into a new BAM, with one samtools
 * job per sample. One overload takes a region string and the other takes a BED file. Both build
 * the output name from the sample name, the sample number and a region id, pass -b and -o for BAM
 * output, and block until every job finishes. The region id must come out the same on every run so
 * that output names can be found again on recovery, which is why the string overload hashes with
 * GetStableHashCode.
 */
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using System.Collections.Generic;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public class SamtoolsRegionExtractor : IBamRegionExtractor
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _samtoolsRegionExtractorCommandFactory;
        private readonly SamtoolsVersionGetter _versionGetter;


        internal SamtoolsRegionExtractor(ILogger logger, IWorkDoer workDoer, ICommandFactory samtoolsRegionExtractorCommandFactory, SamtoolsVersionGetter versionGetter)
        {
            _logger = logger;
            _workDoer = workDoer;
            _samtoolsRegionExtractorCommandFactory = samtoolsRegionExtractorCommandFactory;
            _versionGetter = versionGetter;
        }

        public SampleSet<Bam> ExtractRegion(SampleSet<Bam> bams, string region, IDirectoryLocation workingFolder)
        {
            var work = bams.SelectWork(WorkResourceRequest.CreateExact(1), (sample, bam, resources, jobLauncher) =>
            {
                // String.GetHashCode() is nondeterministic between invocations (for security), so we never use it for generating file names (needs to be same name while recovering)
                var regionId = GetStableHashCode(region).ToString("X");
                // Example: sample Name Tumor, Number 2 and region id 270 give Tumor_S2_270.bam
                // inside workingFolder.
                string outputBamFileName = $"{sample.Name}_S{sample.Number}_{regionId}.bam";
                Bam result = new Bam(workingFolder.GetFileLocation(outputBamFileName));
                var cmd = _samtoolsRegionExtractorCommandFactory.GetNewCommandBuilder();
                cmd.AddArgument("-b", ""); // output bam
                cmd.AddArgument("-o", result.BamFile.FullName);
                cmd.AddArgument(bams[sample].BamFile.FullName);
                // The region is passed as a trailing positional argument after the input path.
                cmd.AddArgument(region);
                var jobInfo = cmd.ToJobInfo($"extract-{sample.Id}-{regionId}");
                jobLauncher.LaunchJob(jobInfo);
                return result;
            });
            return _workDoer.DoWork(work).Await();
        }

        public SampleSet<Bam> ExtractRegion(SampleSet<Bam> bams, IFileLocation bedFile, IDirectoryLocation workingFolder)
        {
            var work = bams.SelectWork(WorkResourceRequest.CreateExact(1), (sample, bam, resources, jobLauncher) =>
            {
                // Here the region id is the BED file name without its folder or extension, e.g.
                // /data/targets.bed gives targets, so it is stable across runs without hashing.
                var regionId = System.IO.Path.GetFileNameWithoutExtension(bedFile.FullName);
                string outputBamFileName = $"{sample.Name}_S{sample.Number}_{regionId}.bam";
                Bam result = new Bam(workingFolder.GetFileLocation(outputBamFileName));
                var cmd = _samtoolsRegionExtractorCommandFactory.GetNewCommandBuilder();
                cmd.AddArgument("-b", ""); // output bam
                cmd.AddArgument("-o", result.BamFile.FullName);
                cmd.AddArgument(bams[sample].BamFile.FullName);
                // The BED file is given with -L in place of a positional region.
                cmd.AddArgument("-L", bedFile.FullName);
                var jobInfo = cmd.ToJobInfo($"extract-{sample.Id}-{regionId}");
                jobLauncher.LaunchJob(jobInfo);
                return result;
            });
            return _workDoer.DoWork(work).Await();
        }

        /// <summary>
        /// This is a multiply-by-31 hash over the characters, seeded with 17, and unchecked lets
        /// the value wrap on overflow instead of throwing. Example: "a" (97) gives 17*31+97 = 624,
        /// which formats as hex 270. Negative results print as eight hex digits.
        /// </summary>
        private static int GetStableHashCode(string value)
        {
            unchecked
            {
                int hash = 17;
                foreach (char c in value)
                    hash = hash * 31 + c;
                return hash;
            }
        }
        
        public Dictionary<string, string> GetVersions()
        {
            return _versionGetter.GetVersions();
        }
    }
}
