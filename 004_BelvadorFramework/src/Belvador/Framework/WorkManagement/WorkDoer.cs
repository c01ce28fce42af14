using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belvador.Framework.DataTypes;

namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// Runs work on this machine. Each piece of work starts once its request and function are known and the processors it
    /// needs are free, in the order it became ready; its jobs run through bash (BashJobLauncher).
    /// </summary>
    public class WorkDoer : IWorkDoer
    {
        private readonly int _numProcessors;
        private readonly double _memoryGB;
        private readonly IJobLauncher _jobLauncher = new BashJobLauncher();
        private readonly object _lock = new object();
        private readonly Queue<ReadyWork> _ready = new Queue<ReadyWork>();
        private int _freeProcessors;

        /// <summary>
        /// A work doer with all the processors and memory of this machine.
        /// </summary>
        public WorkDoer() : this(Environment.ProcessorCount, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024))
        {
        }

        public WorkDoer(int numProcessors, double memoryGB)
        {
            _numProcessors = numProcessors;
            _memoryGB = memoryGB;
            _freeProcessors = numProcessors;
        }

        public Task<T> DoWork<T>(WorkToDo<T> work)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Task.WhenAll(work.ResourceRequest, work.Function).ContinueWith(inputs =>
            {
                // A faulted or cancelled input faults or cancels this work's task, and nothing runs.
                if (work.ResourceRequest.IsCanceled || work.Function.IsCanceled)
                    result.TrySetCanceled();
                else if (inputs.IsFaulted)
                    result.TrySetException(inputs.Exception.InnerExceptions);
                else
                    Enqueue(new ReadyWork(work.ResourceRequest.Result, (resources, jobLauncher) => Run(work.Function.Result, resources, jobLauncher, result)));
            }, TaskContinuationOptions.ExecuteSynchronously);
            return result.Task;
        }

        public SampleSet<Task<T>> DoWork<T>(SampleSet<WorkToDo<T>> work)
        {
            return work.SelectData(DoWork);
        }

        public SampleSet<List<Task<T>>> DoWork<T>(SampleSet<List<WorkToDo<T>>> work)
        {
            return work.SelectData(list => list.Select(DoWork).ToList());
        }

        public Task<T> DoWork<T>(WorkResourceRequest resourceRequest, Func<WorkResources, T> function)
        {
            return DoWork(new WorkToDo<T>(resourceRequest, (resources, jobLauncher) => function(resources)));
        }

        /// <summary>
        /// Gives the processors back, and starts waiting work, before the result or the exception is set, so work submitted
        /// once this work is awaited finds them free.
        /// </summary>
        private void Run<T>(WorkFunction<T> function, WorkResources resources, IJobLauncher jobLauncher, TaskCompletionSource<T> result)
        {
            T value;
            try
            {
                value = function(resources, jobLauncher);
            }
            catch (Exception e)
            {
                Release(resources);
                result.SetException(e);
                return;
            }
            Release(resources);
            result.SetResult(value);
        }

        private void Release(WorkResources resources)
        {
            lock (_lock)
                _freeProcessors += resources.NumProcessors;
            StartReadyWork();
        }

        private void Enqueue(ReadyWork work)
        {
            lock (_lock)
                _ready.Enqueue(work);
            StartReadyWork();
        }

        /// <summary>
        /// Starts waiting work in order while the first in line finds the processors it needs free. Each runs on its own thread,
        /// because work functions block on their jobs.
        /// </summary>
        private void StartReadyWork()
        {
            lock (_lock)
            {
                while (_ready.Count > 0 && _ready.Peek().Request.GetMinProcessors(_numProcessors) <= _freeProcessors)
                {
                    var work = _ready.Dequeue();
                    var resources = work.Request.GetGrant(_freeProcessors, _numProcessors, _memoryGB);
                    _freeProcessors -= resources.NumProcessors;
                    var thread = new Thread(() => work.Run(resources, _jobLauncher));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
        }

        private class ReadyWork
        {
            public ReadyWork(WorkResourceRequest request, Action<WorkResources, IJobLauncher> run)
            {
                Request = request;
                Run = run;
            }

            public WorkResourceRequest Request { get; }
            public Action<WorkResources, IJobLauncher> Run { get; }
        }
    }
}
