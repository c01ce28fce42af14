/*
 * Merges each sample's list of BAM files into the output location given for that sample with
 * samtools merge. It runs one job per sample with an exact (1, 1) request and blocks until all
 * have finished. The result maps each sample to a Bam at its merged location.
 */
using System.Collections.Generic;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public class SamtoolsMerger : IBamMerger
    {
        private readonly ICommandFactory _samtoolsMergerCommandFactory;
        private readonly IWorkDoer _workDoer;
        private readonly ILogger _logger;
        private readonly SamtoolsVersionGetter _versionGetter;
        internal SamtoolsMerger(ILogger logger, IWorkDoer workDoer, ICommandFactory samtoolsMergerCommandFactory, SamtoolsVersionGetter versionGetter)
        {
            _logger = logger;
            _workDoer = workDoer;
            _samtoolsMergerCommandFactory = samtoolsMergerCommandFactory;
            _versionGetter = versionGetter;
        }

        public SampleSet<Bam> Merge(SampleSet<List<Bam>> inbamLists, SampleSet<IFileLocation> mergedBamLocs)
        {
            var work = inbamLists.SelectWork(WorkResourceRequest.CreateExact(1, 1), (sample, inbamList, resources, jobLauncher) =>
            {
                // The output location is looked up by sample, so mergedBamLocs needs an entry for
                // every sample in inbamLists.
                var mergedBam = new Bam(mergedBamLocs[sample]);
                var mergeCommand = _samtoolsMergerCommandFactory.GetNewCommandBuilder();
                // The output path goes first, as a plain string, followed by the inputs in list
                // order.
                mergeCommand.AddArgument(mergedBam.BamFile.FullName);
                foreach (var inbam in inbamList)
                {
                    mergeCommand.AddArgument(inbam.BamFile);
                }
                var job = mergeCommand.ToJobInfo($"mpileup-{sample.Id}");
                jobLauncher.LaunchJob(job);
                return mergedBam;
            });

            return _workDoer.DoWork(work).Await();
        }

        public Dictionary<string, string> GetVersions()
        {
            return _versionGetter.GetVersions();
        }
    }
}
