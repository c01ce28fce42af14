using System.Threading.Tasks;

namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// A piece of work for an IWorkDoer: a resource request and a function, each possibly still pending. The work starts once both are known.
    /// </summary>
    public class WorkToDo<T>
    {
        public WorkToDo(WorkResourceRequest resourceRequest, WorkFunction<T> function)
            : this(Task.FromResult(resourceRequest), Task.FromResult(function))
        {
        }

        public WorkToDo(Task<WorkResourceRequest> resourceRequest, Task<WorkFunction<T>> function)
        {
            ResourceRequest = resourceRequest;
            Function = function;
        }

        internal Task<WorkResourceRequest> ResourceRequest { get; }
        internal Task<WorkFunction<T>> Function { get; }
    }
}
