/*
 * Runs samtools index on each sample's BAM as a separate job with an exact (1, 4) request. It
 * blocks until all the jobs are done and returns the same Bam objects it was given. Version
 * lookups go to the shared version getter.
 */
using System.Collections.Generic;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public class SamtoolsIndexer : IBamIndexer
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _samtoolsIndexCommandFactory;
        private readonly SamtoolsVersionGetter _versionGetter;

        internal SamtoolsIndexer(ILogger logger, IWorkDoer workDoer, ICommandFactory samtoolsIndexCommandFactory, SamtoolsVersionGetter versionGetter )
        {
            _logger = logger;
            _workDoer = workDoer;
            _samtoolsIndexCommandFactory = samtoolsIndexCommandFactory;
            _versionGetter = versionGetter;
        }

        public SampleSet<Bam> GenerateIndex(SampleSet<Bam> bams)
        {
            var work = bams.SelectWork(WorkResourceRequest.CreateExact(1, 4), (sample, bam, resources, jobLauncher) =>
            {
                var command = _samtoolsIndexCommandFactory.GetNewCommandBuilder();
                command.AddArgument(bam.BamFile);
                // The job is named after the Bam's index file name, while the command itself names
                // only the BAM file.
                var job = command.ToJobInfo($"samtools-index_{bam.Index.Name}");
                jobLauncher.LaunchJob(job);
                // No new Bam is made; the input is returned as it came in, already carrying its
                // index location.
                return bam;
            });
            return _workDoer.DoWork(work).Await();
        }

        public Dictionary<string, string> GetVersions()
        {
            return _versionGetter.GetVersions();
        }
    }
}
