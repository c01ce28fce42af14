/*
 * Builds a BWA index for a reference FASTA as a single work item and waits for it to finish. Both
 * the memory request and the index algorithm depend on the FASTA's size on disk, and the returned
 * prefix is the index location that the aligners take.
 */
using Ralnedex.Common.FileSystem;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.Alignment
{
    public class BwaIndexWrapper
    {
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _bwaIndex;

        public BwaIndexWrapper(IWorkDoer workDoer, ICommandFactory bwaIndex)
        {
            _workDoer = workDoer;
            _bwaIndex = bwaIndex;
        }

        public IFileLocation Run(IFileLocation wholeGenomeFasta, IFileLocation prefix = null)
        {
            // Without a prefix, the index files are named after the FASTA path itself.
            var work = MakeWork(wholeGenomeFasta, prefix ?? wholeGenomeFasta);
            return _workDoer.DoWork(work).Await();
        }

        WorkToDo<IFileLocation> MakeWork(IFileLocation wholeGenomeFasta, IFileLocation prefix)
        {
            var genomeSizeBytes = wholeGenomeFasta.AsCanonical.Length;
            // Under 10,000,000 bytes the is algorithm is used and memory scales with size:
            // 8,000,000 bytes gives 5.5 × 8,000,000 / 1024³ ≈ 0.041 GB. Larger references use
            // bwtsw with a fixed 8 GB.
            var foundSmallReference = genomeSizeBytes < 10000000L;

            var memoryReq = foundSmallReference
                ? 5.5 * genomeSizeBytes / 1024.0 / 1024 / 1024
                : 8.0;

            var resourceParams = WorkResourceRequest.CreateExact(1, memoryReq);

            WorkFunction<IFileLocation> function = (resources, jobLauncher) =>
            {
                var commandBuilder = _bwaIndex.GetNewCommandBuilder()
                    .AddArgument("-a",foundSmallReference ? "is" : "bwtsw")
                    .AddArgument("-p", prefix)
                    .AddArgument(wholeGenomeFasta);

                var commandJob = commandBuilder.ToJobInfo($"bwa-index-{wholeGenomeFasta.Name}");

                jobLauncher.LaunchJob(commandJob);               

                // The prefix is returned right after the launch call, without checking that any
                // index files exist.
                return prefix;
            };
            return new WorkToDo<IFileLocation>(resourceParams, function);
        }
    }
}
