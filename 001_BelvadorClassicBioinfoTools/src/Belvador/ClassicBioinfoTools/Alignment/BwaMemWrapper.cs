/*
 * Aligns each sample's FASTQ entries with bwa mem, one job per entry, and can pipe the SAM stream
 * through samtools view to produce BAM. Run builds the jobs in MakeWork and passes them to the
 * work doer, which returns one pending Bam task per FASTQ entry. Before building jobs, MakeWork
 * asks the work doer once for its largest processor grant and shares it across all jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.Alignment
{
    public class BwaMemWrapper :
	IBwaAligner
    {
	private readonly IWorkDoer _workDoer;
	private readonly ICommandFactory _bwaMem;
	/// <summary>
	/// May be null, in which case bwa's own output is redirected straight into the .bam file.
	/// </summary>
	private readonly ICommandFactory _samtoolsView;
	private readonly int _clippingPenalty;
	private readonly bool _useSoftClippingForSupplementaryAlignments;
	private readonly BwaVersionGetter _versionGetter;

	internal BwaMemWrapper(
		IWorkDoer workDoer,
		ICommandFactory bwaMem,
		ICommandFactory samtoolsView,
		int clippingPenalty,
		bool useSoftClippingForSupplementaryAlignments,
		BwaVersionGetter versionGetter)
	{
	    _workDoer = workDoer;
	    _bwaMem = bwaMem;
	    _samtoolsView = samtoolsView;
	    _clippingPenalty = clippingPenalty;
	    _useSoftClippingForSupplementaryAlignments = useSoftClippingForSupplementaryAlignments;
	    _versionGetter = versionGetter;
	}

	public Dictionary<string, string> GetVersions()
	    => new Dictionary<string, string> {["BWA-MEM"] = _versionGetter.GetVersion()};

	public SampleSet<List<Task<Bam>>> Run(
		SampleSet<List<Fastq>> fastqs,
		SampleSet<IFileLocation> referenceIndices,
		IDirectoryLocation outputFolder)
	{
	    SampleSet<List<WorkToDo<Bam>>> work = MakeWork(fastqs, referenceIndices, outputFolder);
	    return _workDoer.DoWork(work);
	}

	private SampleSet<List<WorkToDo<Bam>>> MakeWork(
		SampleSet<List<Fastq>> fastqs,
		SampleSet<IFileLocation> referenceIndices,
		IDirectoryLocation outputFolder)
	{
	    // Every FASTQ entry over all samples becomes its own job, so this is the total job count.
	    int jobCount = fastqs.SampleData.Sum(fqs => fqs.Count);
	    int numProcessors = GetNumProcessorsPerJob(jobCount, GetMaximumResources(_workDoer).NumProcessors);
	    return fastqs.SelectData(
		    (sample, fqs) =>
		    {
			IFileLocation bwaIndexPrefix = referenceIndices[sample];
			// Each FASTQ is paired with its position in the sample's list, which keeps output
			// names such as S1.0.bam and S1.1.bam distinct within one sample.
			return fqs.Select((fq, index) => (fq, index)).SelectWork(
				WorkResourceRequest.CreateRectangular(numProcessors, 0.0, numProcessors, double.MaxValue),
				(fqIndex, resources, jobLauncher) =>
				{
				    var (fq, index) = fqIndex;
				    ICommand command = _bwaMem.GetNewCommandBuilder()
					.AddArgument("-M")
					.AddArgument("-t", resources.NumProcessors)
					.AddArgument("-R", $"@RG\tID:{sample.Id}\tPL:RALNEDEX\tSM:{sample.Id}")
					.AddArgument("-L", _clippingPenalty);
				    if (_useSoftClippingForSupplementaryAlignments)
				    {
					command.AddArgument("-Y");
				    }
				    command.AddArgument(bwaIndexPrefix)
					.AddArgument(fq.Read1);
				    if (fq.IsPairedEnd)
				    {
					command.AddArgument(fq.Read2);
				    }
				    if (_samtoolsView != null)
				    {
					var samtoolsCommand = _samtoolsView.GetNewCommandBuilder()
						.AddArgument("-Sb")
						.AddArgument("-@", resources.NumProcessors)
						.AddArgument("-");
					command.PipeToCommand(samtoolsCommand);
				    }
				    IFileLocation output = outputFolder.GetFileLocation($"{sample.Id}.{index}.bam");
				    // The redirect sends the last stdout in the pipeline, from samtools if it is
				    // present and otherwise from bwa, to the output file.
				    command.AddShellMetacharacters(">").AddArgument(output);
				    JobInfo jobInfo = command.ToJobInfo($"bwa-mem.{sample.Id}.{fq.Read1.Name}");
				    jobLauncher.LaunchJob(jobInfo);
				    // The Bam path is known before the launched job finishes.
				    return new Bam(output);
				}).ToList();
		    }
	    );
	}

	/// <summary>
	/// Uses at least 16 processors per job where the machine has them, then divides the processors
	/// evenly among the jobs that can run at once. For example, with 4 jobs and 40 processors, 10
	/// rises to 16, 40/16 gives 2 concurrent jobs, and 40/2 returns 20. With 8 processors, 2 rises
	/// to 8, giving 1 job at a time and 8 processors. A job count below 1 returns 1.
	/// </summary>
	private static int GetNumProcessorsPerJob(int jobCount, int maxNumProcessors)
	{
	    if (jobCount < 1) { return 1; }
	    int idealNumProcessorsPerJob = maxNumProcessors / jobCount;
	    if (idealNumProcessorsPerJob < 16) { idealNumProcessorsPerJob = Math.Min(16, maxNumProcessors); }
	    int jobsAtOnce = Math.Max(1, maxNumProcessors / idealNumProcessorsPerJob);
	    return maxNumProcessors / jobsAtOnce;

	}

	/// <summary>
	/// Requests a range from 1 processor up to Int32.MaxValue and returns whatever the work doer
	/// grants, blocking until it is known.
	/// </summary>
	private static WorkResources GetMaximumResources(IWorkDoer workDoer)
	{
	    return workDoer.DoWork(WorkResourceRequest.CreateRectangular(1, 1.0, Int32.MaxValue, double.MaxValue),
			    resources => new WorkResources(resources.NumProcessors, resources.MemoryGB))
		    .Await();
	}
    }
}
