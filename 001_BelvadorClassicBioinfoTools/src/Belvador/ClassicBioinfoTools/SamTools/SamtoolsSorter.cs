/*
 * Sorts sample BAMs with samtools, writing <sample id>.sorted.bam into a working folder. The
 * synchronous Sort wraps each BAM in a completed task, delegates to the task-based overload and
 * waits. That overload chains one sort job onto each input task, so a sample can start sorting as
 * soon as its own input is ready.
 */
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Belvador.ClassicBioinfoTools.SamTools
{
	public class SamtoolsSorter : IBamSorter
	{
		private readonly ILogger _logger;
		private readonly IWorkDoer _workDoer;
		private readonly ICommandFactory _samtoolsSortCommandFactory;
		private readonly SamtoolsVersionGetter _versionGetter;

		internal SamtoolsSorter(ILogger logger, IWorkDoer workDoer, ICommandFactory samtoolsSortCommandFactory, SamtoolsVersionGetter versionGetter)
		{
			_logger = logger;
			_workDoer = workDoer;
			_samtoolsSortCommandFactory = samtoolsSortCommandFactory;
			_versionGetter = versionGetter;
		}

		public SampleSet<Bam> Sort(SampleSet<Bam> bams, IDirectoryLocation workingFolder)
		{
			return Sort(bams.SelectData(b => b.AsTask()), workingFolder).Await();
		}

		public SampleSet<Task<Bam>> Sort(SampleSet<Task<Bam>> bams, IDirectoryLocation workingFolder)
		{
			var data = bams.SelectData((sample, bam) => MakeWork(bam, workingFolder.GetFileLocation($"{sample.Id}.sorted.bam")));
			return _workDoer.DoWork(data);
		}

		private WorkToDo<Bam> MakeWork(Task<Bam> unsortedBam, IFileLocation sortedBam)
		{
			return unsortedBam.ChainWork(WorkResourceRequest.CreateLinear(1, 4.5, int.MaxValue, 4.5), (bam, resources, jobLauncher) =>
			{
				var command = _samtoolsSortCommandFactory.GetNewCommandBuilder();
				command.AddArgument("-m", "4G");
				// The thread count comes from the processors actually granted to this job, not a
				// fixed number.
				command.AddArgument("-@", resources.NumProcessors);
				command.AddArgument(bam.BamFile);
				// The output is given without its .bam ending, e.g. S1.sorted.bam becomes
				// S1.sorted, while the returned Bam points at the full path, so the tool is
				// expected to add .bam back.
				command.AddArgument(sortedBam.ReplaceEnd(".bam", ""));
				var jobInfo = command.ToJobInfo($"samtools-sort.{bam.BamFile.Name}");
				jobLauncher.LaunchJob(jobInfo);
				return new Bam(sortedBam);
			});
		}
		public Dictionary<string, string> GetVersions()
		{
			return _versionGetter.GetVersions();
		}
	}
}
