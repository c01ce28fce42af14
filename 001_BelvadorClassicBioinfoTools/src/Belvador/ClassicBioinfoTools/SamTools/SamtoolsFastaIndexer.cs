/*
 * Indexes a FASTA file with samtools faidx as one job and blocks until it finishes, returning the
 * path of the index next to the input. Version lookups go to the shared version getter.
 */
using System.Collections.Generic;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public class SamtoolsFastaIndexer : IFastaIndexer
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _samtoolsFastaIndexCommandFactory;
        private readonly SamtoolsVersionGetter _versionGetter;

        internal SamtoolsFastaIndexer(ILogger logger, IWorkDoer workDoer, ICommandFactory samtoolsFastaIndexCommandFactory, SamtoolsVersionGetter versionGetter)
        {
            _logger = logger;
            _workDoer = workDoer;
            _samtoolsFastaIndexCommandFactory = samtoolsFastaIndexCommandFactory;
            _versionGetter = versionGetter;
        }

        public IFileLocation Index(IFileLocation fastaFile)
        {
            // For "ref.fa" the returned path is "ref.fa.fai"; it is derived here, not read back
            // from samtools.
            var indexFile = fastaFile.AppendName(".fai");
            // The command and job are built before the work runs, so the lambda only launches the
            // prepared job.
            var command = _samtoolsFastaIndexCommandFactory.GetNewCommandBuilder().AddArgument(fastaFile.FullName);

            var job = command.ToJobInfo("fasta-index");
            // Requests one core and 4 GB.
            var work = new WorkToDo<IFileLocation>(WorkResourceRequest.CreateExact(1, 4), (resources, jobLauncher) =>
            {
                jobLauncher.LaunchJob(job);
                return indexFile;
            });
            // Await blocks the caller until the work doer has finished the job.
            return _workDoer.DoWork(work).Await();
        }

        public Dictionary<string, string> GetVersions()
        {
            return _versionGetter.GetVersions();
        }
    }
}
