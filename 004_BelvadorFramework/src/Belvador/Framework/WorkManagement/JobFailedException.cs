using System;

namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// A job exited with a non-zero code.
    /// </summary>
    public class JobFailedException : Exception
    {
        public JobFailedException(string jobId, int exitCode, string message) : base(message)
        {
            JobId = jobId;
            ExitCode = exitCode;
        }

        public string JobId { get; }
        public int ExitCode { get; }
    }
}
