using System;
using System.Threading.Tasks;

namespace Belvador.Framework.WorkManagement
{
    public interface IJobLauncher
    {
        /// <summary>
        /// Starts the job and hands each line of its stdout and stderr to the callbacks. The task faults with a JobFailedException when the job exits non-zero.
        /// </summary>
        Task LaunchJobAsync(JobInfo jobInfo, Action<string> stdoutCallback, Action<string> stderrCallback);
    }
}
