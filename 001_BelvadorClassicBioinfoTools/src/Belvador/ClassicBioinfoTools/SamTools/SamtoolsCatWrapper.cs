/*
 * Combines each sample's list of pending BAM results into "<sample id>.combined.bam" in the output
 * folder, scheduling the work through the work doer. It returns the combined BAM per sample as a
 * task without waiting for it. A single input is symlinked or copied instead of running samtools
 * cat, so callers get a file at the combined path either way.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public class SamtoolsCatWrapper
    {
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _samtoolsCat;

        public SamtoolsCatWrapper(IWorkDoer workDoer, ICommandFactory samtoolsCat)
        {
            _workDoer = workDoer;
            _samtoolsCat = samtoolsCat;
        }

        public SampleSet<Task<Bam>> Run(SampleSet<List<Task<Bam>>> manyBams, IDirectoryLocation outputFolder)
        {
            var work = manyBams.SelectData((sample, list) =>
            {
                var combinedBam = outputFolder.GetFileLocation($"{sample.Id}.combined.bam");
                return MakeWork(list, combinedBam);
            });
            return _workDoer.DoWork(work);
        }

        private WorkToDo<Bam> MakeWork(List<Task<Bam>> manyBams, IFileLocation combinedBam)
        {

            if (manyBams.Count == 1)
            {
                // to keep the workflow chaining identical to the multi-bam case,
                // we symlink or copy the single bam file and return it as a separate output
                return manyBams[0].ChainWork(WorkResourceRequest.CreateExact(1, 0.1), (bam, _, __) => new Bam(bam.BamFile.CreateRelativeSymlinkOrCopy(combinedBam)));
            }

            // This step is chained after all the input tasks and builds "-o <combined> <bam1>
            // <bam2> ..." in list order. It asks for an exact (1, 8) request, larger than the (1,
            // 0.1) of the single-file case.
            return manyBams.InvertTasks().ChainWork(WorkResourceRequest.CreateExact(1, 8), (list, resources, jobLauncher) =>
            {
                var command = _samtoolsCat.GetNewCommandBuilder();
                command.AddArgument("-o", combinedBam);

                foreach (var bam in list)
                {
                    command.AddArgument(bam.BamFile);
                }
                // The job is named after the combined file, and the returned Bam points at the
                // same output path given to -o.
                var job = command.ToJobInfo($"samtools-cat.{combinedBam.Name}");
                jobLauncher.LaunchJob(job);
                return new Bam(combinedBam);
            });
        }
    }
}
