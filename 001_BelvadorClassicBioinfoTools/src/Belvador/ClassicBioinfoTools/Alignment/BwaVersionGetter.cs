/*
 * Gets the bwa version by running bwa with no arguments and ignoring its error status. It scans
 * stdout, then stderr, for a line starting with "Version:". If none is found it returns "Unknown".
 */
using System;
using System.Linq;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.Alignment
{
    internal class BwaVersionGetter
    {
	private readonly IWorkDoer _workDoer;
	private readonly ICommandFactory _bwa;

	public BwaVersionGetter(IWorkDoer workDoer, ICommandFactory bwa)
	{
	    _workDoer = workDoer;
	    _bwa = bwa;
	}

	public string GetVersion()
	{
	    JobInfo job = _bwa.GetNewCommandBuilder().ToJobInfo("bwa.version");
	    var requestedResources = WorkResourceRequest.CreateExact(1, 0.1);
	    var work = new WorkToDo<string>(requestedResources,
		    (resources, jobLauncher) =>
		    {
			jobLauncher.LaunchJobCaptureOutputIgnoreError(job, out var stdOut, out var stdErr, out _);
			foreach (var line in stdOut.Concat(stdErr))
			{
			    // Takes the second whitespace-separated token and strips any surrounding double
			    // quotes.
			    if (line.StartsWith("Version:")) { return line.Split()[1].Trim('"'); }
			}
			return "Unknown";
		    });
	    return _workDoer.DoWork(work).Await();
	}
    }
}
