/*
 * Reports the MACS2 version as a dictionary with one entry keyed "MACS2". On first use it runs
 * "macs2 --version" through the work doer and caches the parsed string for later calls.
 */
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using System.Collections.Generic;
using System.Linq;

namespace Belvador.ClassicBioinfoTools.Macs2
{
    internal class Macs2VersionGetter
    {
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _macs2CommandFactory;
        private string _version;
        private const string Name = "MACS2";

        public Macs2VersionGetter(IWorkDoer workDoer, ICommandFactory macs2CommandFactory)
        {
            _workDoer = workDoer;
            _macs2CommandFactory = macs2CommandFactory;
        }

        public Dictionary<string, string> GetVersions()
        {
            // Only the first call runs the tool; an "Unknown" result is cached as well, so the
            // lookup is not repeated.
            if (_version == null)
                _version = ParseVersion();
            
            return new Dictionary<string, string>()
            {
                { Name, _version }
            };
        }

        private string ParseVersion()
        {
          var job = _macs2CommandFactory.GetNewCommandBuilder().AddArgument("--version")
            .ToJobInfo($"macs2-get-version-{GetHashCode():X}");

          var stdoutLines = new List<string>();
          var stderrLines = new List<string>();
          WorkToDo<string> task = new WorkToDo<string>(
            WorkResourceRequest.CreateExact(1, 1.0),
            (resources, jobLauncher) =>
            {
              // Launch errors are caught here, so any lines captured before a failure are still
              // scanned.
              try
              {
                jobLauncher.LaunchJob(job, stdoutLines.Add, stderrLines.Add);
              }
              catch
              {
              }
              // MACS2 writes the version and error logs to stderr
              foreach (string line in stderrLines.Concat(stdoutLines))
              {
                if (line.StartsWith("macs2"))
                {
                  // Takes the second whitespace-separated token of the first matching line, so
                  // "macs2 X.Y" gives "X.Y".
                  return line.Split()[1];
                }
              }
              return "Unknown";
            });
          return _workDoer.DoWork(task).Await();
        }
    }
}
