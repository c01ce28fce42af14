/*
 * Finds the SAMtools version by running the samtools command with no arguments and scanning its
 * output, and caches the result for later calls. GetVersions returns the result under the key
 * SAMtools.
 */
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvador.ClassicBioinfoTools.SamTools
{
	internal class SamtoolsVersionGetter
	{
		private readonly IWorkDoer _workDoer;
		private readonly ICommandFactory _samtoolsCommandFactory;

		private string _version;
		private const string Name = "SAMtools";
		[Obsolete("Pass WorkDoer")]
		public SamtoolsVersionGetter(IWorkManager workManager, ICommandFactory samtoolsCommandFactory) : this(workManager.WorkDoer, samtoolsCommandFactory)
		{}

		public SamtoolsVersionGetter(IWorkDoer workDoer, ICommandFactory samtoolsCommandFactory)
		{
			_workDoer = workDoer;
			_samtoolsCommandFactory = samtoolsCommandFactory;
		}

		public Dictionary<string, string> GetVersions()
		{
			if (_version == null)
			{
				// Any first result, Unknown included, is stored, and later calls reuse it without
				// running the command again.
				_version = ParseVersion();
			}

			return new Dictionary<string, string>
				   {
					   { Name, _version }
				   };
		}

		private string ParseVersion()
		{
			JobInfo job = _samtoolsCommandFactory.GetNewCommandBuilder().ToJobInfo($"samtools-get-version-{GetHashCode():X}");
			List<string> stdout = new List<string>();
			List<string> stderr = new List<string>();
			var work = new WorkToDo<string>(
				WorkResourceRequest.CreateExact(1),
				(resources, jobLauncher) =>
				{
					// A failing launch is ignored, so any lines already captured are still
					// scanned.
					try
					{
						jobLauncher.LaunchJob(job, stdout.Add, stderr.Add);
					}
					catch
					{
					}
					// stderr is searched before stdout. For example, the line Version: 1.9 (using
					// htslib 1.9) yields 1.9, the second whitespace-separated token.
					foreach (var line in stderr.Concat(stdout))
					{
						if (line.StartsWith("Version:"))
							return line.Split()[1];
					}
					return "Unknown";
				}
				);
			return _workDoer.DoWork(work).Await();
		}
	}
}
