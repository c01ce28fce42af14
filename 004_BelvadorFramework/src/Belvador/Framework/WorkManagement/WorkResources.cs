namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// The resources granted to a piece of work.
    /// </summary>
    public class WorkResources
    {
        public WorkResources(int numProcessors, double memoryGB)
        {
            NumProcessors = numProcessors;
            MemoryGB = memoryGB;
        }

        public int NumProcessors { get; }
        public double MemoryGB { get; }
    }
}
