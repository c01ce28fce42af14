using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Belvador.Framework.WorkManagement
{
    public static class JobLauncherExtensions
    {
        /// <summary>
        /// Runs the job and blocks until it ends; throws when it exits non-zero. Its output is dropped.
        /// </summary>
        public static void LaunchJob(this IJobLauncher jobLauncher, JobInfo jobInfo)
        {
            jobLauncher.LaunchJob(jobInfo, line => { }, line => { });
        }

        /// <summary>
        /// Runs the job and blocks until it ends, handing each output line to the callbacks; throws when it exits non-zero.
        /// Lines given to the callbacks before the throw stay given.
        /// </summary>
        public static void LaunchJob(this IJobLauncher jobLauncher, JobInfo jobInfo, Action<string> stdoutCallback, Action<string> stderrCallback)
        {
            jobLauncher.LaunchJobAsync(jobInfo, stdoutCallback, stderrCallback).GetAwaiter().GetResult();
        }

        public static Task LaunchJobAsync(this IJobLauncher jobLauncher, JobInfo jobInfo)
        {
            return jobLauncher.LaunchJobAsync(jobInfo, line => { }, line => { });
        }

        /// <summary>
        /// Runs the job, blocks until it ends and returns both output streams and the exit code. A non-zero exit does not throw.
        /// </summary>
        public static void LaunchJobCaptureOutputIgnoreError(this IJobLauncher jobLauncher, JobInfo jobInfo,
            out IEnumerable<string> stdout, out IEnumerable<string> stderr, out int exitCode)
        {
            var stdoutLines = new List<string>();
            var stderrLines = new List<string>();
            exitCode = 0;
            try
            {
                jobLauncher.LaunchJob(jobInfo, stdoutLines.Add, stderrLines.Add);
            }
            catch (JobFailedException e)
            {
                exitCode = e.ExitCode;
            }
            stdout = stdoutLines;
            stderr = stderrLines;
        }
    }
}
