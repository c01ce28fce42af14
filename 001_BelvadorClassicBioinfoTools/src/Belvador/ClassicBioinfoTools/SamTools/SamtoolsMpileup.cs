/*
 * Runs samtools mpileup over one region on each sample's BAM and captures standard output. Each
 * captured line is parsed into an Mpileup record, and the call blocks until every sample is done.
 * A reference FASTA is added with -f only when one is given.
 */
using System.Collections.Generic;
using System.Linq;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public class SamtoolsMpileup
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _samtoolsMpileupCommandFactory;
        private readonly SamtoolsVersionGetter _versionGetter;

        internal SamtoolsMpileup(ILogger logger, IWorkDoer workDoer, ICommandFactory samtoolsMpileupCommandFactory, SamtoolsVersionGetter versionGetter)
        {
            _logger = logger;
            _workDoer = workDoer;
            _samtoolsMpileupCommandFactory = samtoolsMpileupCommandFactory;
            _versionGetter = versionGetter;
        }

        public SampleSet<Mpileup[]> RunMpileup(SampleSet<Bam> bams, string region, IFileLocation referenceFasta = null)
        {
            var work = bams.SelectWork(WorkResourceRequest.CreateExact(1, 1), (sample, bam, resources, jobLauncher) =>
            {
                // A new list is made for each sample, so samples run in parallel do not share
                // captured lines.
                var stdoutLines = new List<string>();
                var command = _samtoolsMpileupCommandFactory.GetNewCommandBuilder();
                command.AddArgument("-r", region);
                if (referenceFasta != null)
                {
                    command.AddArgument("-f", referenceFasta);
                }
                command.AddArgument(bams[sample].BamFile);
                var job = command.ToJobInfo($"mpileup-{sample.Id}");
                // Standard error is discarded; only stdout lines are kept for parsing.
                jobLauncher.LaunchJob(job, line => stdoutLines.Add(line), stderrLine => { });
                // ToArray parses every line captured by the time LaunchJob returns. One unparsable
                // line throws the wrapped error from CreateFromString and fails that sample's
                // work.
                return stdoutLines.Select(line => Mpileup.CreateFromString(line)).ToArray();
            });
            return _workDoer.DoWork(work).Await();
        }

        public Dictionary<string, string> GetVersions()
        {
            return _versionGetter.GetVersions();
        }
    }
}
