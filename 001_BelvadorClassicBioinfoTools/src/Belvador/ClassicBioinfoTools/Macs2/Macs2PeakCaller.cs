/*
 * Runs MACS2 peak calling once per BAM sample and describes where its output files land. Run
 * schedules one job per sample through the work doer, each writing into a subfolder named after
 * the sample id, and blocks until all jobs finish. The result for each sample is a
 * Macs2PeakCallerOutput. Its file paths are derived from the same folder, name and broad/summit
 * flags that were passed to the command, and the output can later be relocated with Move or
 * MoveAndLinkInto.
 */
using Ralnedex.Common.FileSystem;
using Belvador.Framework.Checkpointing;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using System.Collections.Generic;

namespace Belvador.ClassicBioinfoTools.Macs2
{
	public class Macs2PeakCaller
	{
		private readonly ILogger _logger;
		private readonly IWorkDoer _workDoer;
		private readonly ICommandFactory _macs2CallpeakCommandFactory;
		private readonly Macs2VersionGetter _versionGetter;
		private readonly string _keepDup;
		private readonly bool _broad;
		private readonly bool _callSummits;

		internal Macs2PeakCaller(ILogger logger, IWorkDoer workDoer, ICommandFactory macs2CallpeakCommandFactory, Macs2VersionGetter versionGetter, string keepDup, bool broad, bool callSummits)
		{
			_logger = logger;
			_workDoer = workDoer;
			_macs2CallpeakCommandFactory = macs2CallpeakCommandFactory;
			_versionGetter = versionGetter;
			_keepDup = keepDup;
			_broad = broad;
			_callSummits = callSummits;
		}

		public SampleSet<Macs2PeakCallerOutput> Run(SampleSet<Bam> bams, IDirectoryLocation outputFolder)
		{
			// Each job requests exactly one processor and 4 GB of memory.
			var work = bams.SelectWork(WorkResourceRequest.CreateExact(1, 4), (sample, bam, resources, jobLauncher) =>
			{
				// A subfolder per sample keeps the outputs of different samples apart.
				var sampleOutputFolder = outputFolder.CreateSubdirectory(sample.Id);
				var cmd = _macs2CallpeakCommandFactory.GetNewCommandBuilder();
				cmd.AddArgument("--treatment", bam.BamFile);
				cmd.AddArgument("--format", bam.IsPairedEnd ? "BAMPE" : "BAM");
				cmd.AddArgument("--name", sample.Id);
				// When the setting is null, no --keep-dup is passed and MACS2's own default
				// applies.
				if (_keepDup != null)
				{
					cmd.AddArgument("--keep-dup", _keepDup);
				}
				if (_broad) { cmd.AddArgument("--broad"); }        // also produces a gappedPeak-format file
				if (_callSummits) { cmd.AddArgument("--call-summits"); }
				cmd.AddArgument("--outdir", sampleOutputFolder);
				JobInfo jobInfo = cmd.ToJobInfo("macs2-callpeak_" + sample.Id);
				jobLauncher.LaunchJob(jobInfo);
				// The returned paths must match what MACS2 writes, so they reuse
				// sampleOutputFolder, sample.Id and the same two flags given to the command.
				return new Macs2PeakCallerOutput(sampleOutputFolder, sample.Id, _broad, _callSummits);
			});
			// Await blocks until every sample's job has finished and gathers the outputs into a
			// SampleSet.
			return _workDoer.DoWork(work).Await();
		}

		public Dictionary<string, string> GetVersions()
		{
			return _versionGetter.GetVersions();
		}

		/// <summary>
		/// Files that the chosen mode does not produce are null, so consumers must check before
		/// use.
		/// </summary>
		public class Macs2PeakCallerOutput : IMoveableResult<Macs2PeakCallerOutput>
		{
			public readonly IFileLocation PeaksXls;
			public readonly IFileLocation PeaksNarrowPeak;
			public readonly IFileLocation SummitsBed;
			public readonly IFileLocation PeaksBroadPeak;
			public readonly IFileLocation PeaksGappedPeak;

			public Macs2PeakCallerOutput(IFileLocation peaksXls, IFileLocation peaksNarrowPeak, IFileLocation summitsBed, IFileLocation peaksBroadPeak, IFileLocation peaksGappedPeak)
			{
				PeaksXls = peaksXls;
				PeaksNarrowPeak = peaksNarrowPeak;
				SummitsBed = summitsBed;
				PeaksBroadPeak = peaksBroadPeak;
				PeaksGappedPeak = peaksGappedPeak;
			}

			/// <summary>
			/// Example: with name S1, broad false and callSummits true, this gives S1_peaks.xls,
			/// S1_peaks.narrowPeak and S1_summits.bed, and the broadPeak and gappedPeak fields are
			/// null. With broad true, narrowPeak is replaced by broadPeak and gappedPeak.
			/// </summary>
			internal Macs2PeakCallerOutput(IDirectoryLocation outputFolder, string name, bool broad, bool callSummits)
				: this(
					peaksXls : outputFolder.GetFileLocation($"{name}_peaks.xls"),
					peaksNarrowPeak : broad ? null : outputFolder.GetFileLocation($"{name}_peaks.narrowPeak"),
					summitsBed : callSummits ? outputFolder.GetFileLocation($"{name}_summits.bed") : null,
					peaksBroadPeak : broad ? outputFolder.GetFileLocation($"{name}_peaks.broadPeak") : null,
					peaksGappedPeak : broad ? outputFolder.GetFileLocation($"{name}_peaks.gappedPeak") : null)
			{}

			/// <summary>
			/// Each present file is moved onto the matching field of destination, so destination
			/// must have been built with the same broad and summit flags. Null fields stay null
			/// through the ?. operator, while PeaksXls is always set.
			/// </summary>
			public Macs2PeakCallerOutput Move(Macs2PeakCallerOutput destination)
			{
				return new Macs2PeakCallerOutput(
					PeaksXls.MoveAndLink(destination.PeaksXls),
					PeaksNarrowPeak?.MoveAndLink(destination.PeaksNarrowPeak),
					SummitsBed?.MoveAndLink(destination.SummitsBed),
					PeaksBroadPeak?.MoveAndLink(destination.PeaksBroadPeak),
					PeaksGappedPeak?.MoveAndLink(destination.PeaksGappedPeak));
			}

			/// <summary>
			/// Like Move, but each present file keeps its name and goes into destinationFolder, and
			/// the new locations are returned.
			/// </summary>
			public Macs2PeakCallerOutput MoveAndLinkInto(IDirectoryLocation destinationFolder)
			{
				return new Macs2PeakCallerOutput(
					PeaksXls.MoveAndLinkInto(destinationFolder),
					PeaksNarrowPeak?.MoveAndLinkInto(destinationFolder),
					SummitsBed?.MoveAndLinkInto(destinationFolder),
					PeaksBroadPeak?.MoveAndLinkInto(destinationFolder),
					PeaksGappedPeak?.MoveAndLinkInto(destinationFolder));
			}
		}
	}
}
