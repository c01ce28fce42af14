namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// The body of a piece of work, run with the resources it was granted and a launcher for its jobs.
    /// </summary>
    public delegate T WorkFunction<T>(WorkResources resources, IJobLauncher jobLauncher);
}
