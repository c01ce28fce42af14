namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// A job to launch: the executable, its arguments as one shell-ready string, a name that identifies the job, and the folder it runs in.
    /// </summary>
    public class JobInfo
    {
        public JobInfo(string executable, string arguments, string id, string workingDirectory)
        {
            Executable = executable;
            Arguments = arguments;
            Id = id;
            WorkingDirectory = workingDirectory;
        }

        public string Executable { get; }
        public string Arguments { get; }
        public string Id { get; }
        public string WorkingDirectory { get; }
    }
}
