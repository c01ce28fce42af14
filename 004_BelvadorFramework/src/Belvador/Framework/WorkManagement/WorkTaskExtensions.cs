using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belvador.Framework.DataTypes;

namespace Belvador.Framework.WorkManagement
{
    public static class WorkTaskExtensions
    {
        /// <summary>
        /// Blocks until the task ends and returns its result; a fault throws the task's own exception.
        /// </summary>
        public static T Await<T>(this Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocks until every sample's task has ended, then returns the results by sample; a fault throws the first faulted sample's exception.
        /// </summary>
        public static SampleSet<T> Await<T>(this SampleSet<Task<T>> tasks)
        {
            WaitAll(tasks.Values);
            return tasks.SelectData(task => task.Await());
        }

        /// <summary>
        /// Blocks until every task has ended, then returns the results in list order.
        /// </summary>
        public static List<T> Await<T>(this List<Task<T>> tasks)
        {
            WaitAll(tasks);
            return tasks.Select(task => task.Await()).ToList();
        }

        /// <summary>
        /// One task for the whole list: it completes with the results in list order once all have completed (at once for an empty list).
        /// </summary>
        public static async Task<List<T>> InvertTasks<T>(this List<Task<T>> tasks)
        {
            return (await Task.WhenAll(tasks).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// The value as a completed task.
        /// </summary>
        public static Task<T> AsTask<T>(this T value)
        {
            return Task.FromResult(value);
        }

        private static void WaitAll<T>(IEnumerable<Task<T>> tasks)
        {
            try
            {
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException)
            {
                // The faults are thrown by the Await of each task.
            }
        }
    }
}
