using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Belvador.Framework.DataTypes;

namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// Runs work. Every DoWork returns at once; each returned task completes when its work function returns, and faults when it throws.
    /// </summary>
    public interface IWorkDoer
    {
        Task<T> DoWork<T>(WorkToDo<T> work);
        SampleSet<Task<T>> DoWork<T>(SampleSet<WorkToDo<T>> work);
        SampleSet<List<Task<T>>> DoWork<T>(SampleSet<List<WorkToDo<T>>> work);
        Task<T> DoWork<T>(WorkResourceRequest resourceRequest, Func<WorkResources, T> function);
    }
}
