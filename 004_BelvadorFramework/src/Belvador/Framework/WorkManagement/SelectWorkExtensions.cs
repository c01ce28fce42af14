/*
 * Builds WorkToDo items, each pairing a resource request task with a task that yields the work
 * function once its input is ready. The many overloads funnel into a few core ones: plain inputs
 * are wrapped with AsTask, plain resource requests become tasks or per-sample data via SelectData,
 * and functions without a job launcher parameter get one through AddLauncher, which ignores it.
 * The core overloads call AwaitWorkFunction, which awaits the input and returns a closure over the
 * result. The user function itself therefore runs only when the work doer later calls that closure
 * with resources and a launcher. SampleSet overloads also pass each sample's SampleInfo to the
 * function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Belvador.Framework.DataTypes;
using System.Threading.Tasks;

namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// These functions generate the structures necessary to start our work, possibly dependent on some output from previous work.
    /// For more detail see the WorkDoer and WorkToDo classes.
    /// The inputs to the function are of the kind:
    /// 
    /// function(x, resources) These are given single objects, typically SampleInfo, and return single objects.
    /// function(x.Task, resources) These are given tasks and should return tasks.
    /// ChainWork is used for tasks, while SelectWork is used for both (and can also convert from tasks, just call AsTask on the input).
    /// </summary>
    public static class SelectWorkExtensions
    {
        public static WorkToDo<R> ChainWork<T, R>(this Task<T> inputTask, WorkResourceRequest resourceRequest, Func<T, WorkResources, R> function)
        {
            // A single request is lifted to a completed task and routed to the task-based
            // overload.
            return ChainWork(inputTask, resourceRequest.AsTask(), function);
        }
        
        public static WorkToDo<R> ChainWork<T, R>(this Task<T> inputTask, Task<WorkResourceRequest> resourceRequest, Func<T, WorkResources, R> function)
        {
            return ChainWork(inputTask, resourceRequest, function.AddLauncher());
        }
        
        public static WorkToDo<R> ChainWork<T, R>(this Task<T> inputTask, WorkResourceRequest resourceRequest, Func<T, WorkResources, IJobLauncher, R> function)
        {
            return ChainWork(inputTask, resourceRequest.AsTask(), function);
        }
        
        public static WorkToDo<R> ChainWork<T, R>(this Task<T> inputTask, Task<WorkResourceRequest> resourceRequest, Func<T, WorkResources, IJobLauncher, R> function)
        {
			// The work function task completes only after inputTask does; if inputTask faults, the
			// await passes that fault on to the work function task.
			return new WorkToDo<R>(resourceRequest, inputTask.AwaitWorkFunction(function));
        }
        
        #region SelectWork_WorkResourceRequest

        /// <summary>
        /// Non-task sample sets are converted with AsTasks and handled by the Task&lt;T&gt;
        /// overloads below.
        /// </summary>
        public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<T> sampleSet, WorkResourceRequest requestedResources, Func<SampleInfo, T, WorkResources, IJobLauncher, R> function)
        {
			return sampleSet.AsTasks().SelectWork(requestedResources, function);
		}

        public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<T> sampleSet, SampleSet<WorkResourceRequest> requestedResources, Func<SampleInfo, T, WorkResources, IJobLauncher, R> function)
        {
			return sampleSet.AsTasks().SelectWork(requestedResources, function);
		}
        
        public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<T> sampleSet, SampleSet<Task<WorkResourceRequest>> requestedResources, Func<SampleInfo, T, WorkResources, IJobLauncher, R> function)
        {
			return sampleSet.AsTasks().SelectWork(requestedResources, function);
		}

        public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<T> sampleSet, WorkResourceRequest requestedResources, Func<SampleInfo, T, WorkResources, R> function)
        {
            return sampleSet.AsTasks().SelectWork(requestedResources, function);
        }
        
        public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<T> sampleSet, SampleSet<WorkResourceRequest> requestedResources, Func<SampleInfo, T, WorkResources, R> function)
        {
            return sampleSet.AsTasks().SelectWork(requestedResources, function);
        }
        
        public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<T> sampleSet, SampleSet<Task<WorkResourceRequest>> requestedResources, Func<SampleInfo, T, WorkResources, R> function)
        {
            return sampleSet.AsTasks().SelectWork(requestedResources, function);
        }

		public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<Task<T>> sampleSet, WorkResourceRequest requestedResources, Func<SampleInfo, T, WorkResources, IJobLauncher, R> function)
		{
			// The same request is attached to every sample in the set.
			var requestedResourceSampleSet = sampleSet.SelectData(_ => requestedResources);
			return sampleSet.SelectWork(requestedResourceSampleSet, function);
		}

		public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<Task<T>> sampleSet, SampleSet<WorkResourceRequest> requestedResources, Func<SampleInfo, T, WorkResources, IJobLauncher, R> function)
		{
			// Each sample's request is wrapped in a completed task so the fully task-based
			// overload can take it.
			var requestedResourcesTask = requestedResources.SelectData(r => r.AsTask());
			return sampleSet.SelectWork(requestedResourcesTask, function);
		}

		public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<Task<T>> sampleSet, SampleSet<Task<WorkResourceRequest>> requestedResources, Func<SampleInfo, T, WorkResources, IJobLauncher, R> function)
		{
			// requestedResources is looked up by each sample of sampleSet, so it needs an entry
			// for every one of them; entries for other samples are not used.
			return sampleSet.SelectData((sample, aTask) => new WorkToDo<R>(requestedResources[sample], aTask.AwaitWorkFunction(sample, function)));
		}

		/// <summary>
		/// AddLauncher turns the three-argument function into the four-argument form, discarding
		/// the launcher.
		/// </summary>
		public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<Task<T>> sampleSet, WorkResourceRequest requestedResources, Func<SampleInfo, T, WorkResources, R> function)
		{
			return sampleSet.SelectWork(requestedResources, function.AddLauncher());
		}

		public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<Task<T>> sampleSet, SampleSet<WorkResourceRequest> requestedResources, Func<SampleInfo, T, WorkResources, R> function)
		{
			return sampleSet.SelectWork(requestedResources, function.AddLauncher());
		}

		public static SampleSet<WorkToDo<R>> SelectWork<T, R>(this SampleSet<Task<T>> sampleSet, SampleSet<Task<WorkResourceRequest>> requestedResources, Func<SampleInfo, T, WorkResources, R> function)
		{
			return sampleSet.SelectWork(requestedResources, function.AddLauncher());
		}
		#endregion SelectWork_WorkResourceRequest

		public static IEnumerable<WorkToDo<R>> SelectWork<T, R>(this IEnumerable<Task<T>> items, WorkResourceRequest requestedResources, Func<T, WorkResources, IJobLauncher, R> function)
        {
            // Select is deferred, so new WorkToDo objects and new awaiting tasks are created each
            // time the result is enumerated; every item gets its own completed task holding the
            // same request.
            return items.Select(item => new WorkToDo<R>(requestedResources.AsTask(), item.AwaitWorkFunction(function)));
        }

		public static IEnumerable<WorkToDo<R>> SelectWork<T, R>(this IEnumerable<T> items, WorkResourceRequest requestedResources, Func<T, WorkResources, IJobLauncher, R> function)
		{
			// Plain items become completed tasks, so the work function is ready as soon as it is
			// awaited.
			return items.Select(item => item.AsTask()).SelectWork(requestedResources, function);
		}

		public static IEnumerable<WorkToDo<R>> SelectWork<T, R>(this IEnumerable<Task<T>> items, WorkResourceRequest requestedResources, Func<T, WorkResources, R> function)
        {
			return items.SelectWork(requestedResources, function.AddLauncher());
		}

		public static IEnumerable<WorkToDo<R>> SelectWork<T, R>(this IEnumerable<T> items, WorkResourceRequest requestedResources, Func<T, WorkResources, R> function)
		{
			return items.SelectWork(requestedResources, function.AddLauncher());
		}

		private static async Task<WorkFunction<T>> AwaitWorkFunction<A, T>(this Task<A> aTask, SampleInfo sample, Func<SampleInfo, A, WorkResources, IJobLauncher, T> function)
		{
			// ConfigureAwait(false) keeps the continuation off the captured context, since
			// building the closure needs none.
			var result = await aTask.ConfigureAwait(false);
			// The user function is not called here; the returned WorkFunction captures sample and
			// result and calls it only when invoked with resources and a launcher.
			return (wr, jl) => function(sample, result, wr, jl);
		}

		private static async Task<WorkFunction<T>> AwaitWorkFunction<A, T>(this Task<A> aTask, Func<A, WorkResources, IJobLauncher, T> function)
		{
			var result = await aTask.ConfigureAwait(false);
			return (wr, jl) => function(result, wr, jl);
		}

		/// <summary>
		/// The launcher argument is dropped, letting functions that never launch jobs use the
		/// launcher-based paths.
		/// </summary>
		private static Func<S, A, R, IJobLauncher, T> AddLauncher<S, A, R, T>(this Func<S, A, R, T> function)
		{
			return (s, a, r, jl) => function(s, a, r);
		}

		/// <summary>
		/// Same as the overload above, for functions that take no SampleInfo.
		/// </summary>
		private static Func<A, R, IJobLauncher, T> AddLauncher<A, R, T>(this Func<A, R, T> function)
		{
			return (a, r, jl) => function(a, r);
		}
	}
}
