/*
 * Wraps each work function so that any job it starts goes through a launcher that runs the
 * executable under the time command and keeps the latest stdout lines. DoWork rebuilds the work
 * list, pairing each unchanged resource request with a wrapper that puts a new
 * ResourceTrackingJobLauncher around the launcher it is given, calls the original function with
 * it, then asks that launcher for the resources of its last job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// Augments the given work doer to track how many resources were used in each batch
    /// </summary>
    public class ResourceTrackingWorkDoer
    {
        private readonly IWorkDoer _workDoer;

        internal ResourceTrackingWorkDoer(IWorkDoer workDoer)
        {
            _workDoer = workDoer;
        }

        /// <summary>
        /// Adds instrumentation to each job launcher in workInformation to track how many resources were used concurrently with that job launcher
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="workInformation"></param>
        /// <returns></returns>
        public List<Task<T>> DoWork<T>(List<(WorkResourceRequest, WorkFunction<T>)> workInformation)
        {
            object usedResources = null;
            // A new tracking launcher is built on each call, so buffered output is not shared
            // between work items; usedResources is captured by every wrapper, so each call
            // overwrites it with the value from whichever function finished last.
            workInformation = workInformation.Select(info => (info.Item1, new WorkFunction<T>((resources, jobLauncher) => {
                var resourceTrackingJobLauncher = new ResourceTrackingJobLauncher(jobLauncher);
                T returnValue = info.Item2(resources, resourceTrackingJobLauncher);
                usedResources = resourceTrackingJobLauncher.GetResourcesUsedForLastJob();
                return returnValue;
             }))).ToList();
            return null;
        }
        
        private class ResourceTrackingJobLauncher : IJobLauncher
        {
            private readonly IJobLauncher _jobLauncher;
            /// <summary>
            /// Holds at most _numLines lines: when the 11th line is enqueued the count is 11, which
            /// is more than 10, so the oldest line is dropped and 10 remain.
            /// </summary>
            private readonly Queue<string> _stdout = new Queue<string>();
            private readonly int _numLines = 10;
            public ResourceTrackingJobLauncher(IJobLauncher jobLauncher)
            {
                _jobLauncher = jobLauncher;
            }
            /// <summary>
            /// The buffer is a field, so all jobs launched through one instance add their output to
            /// the same queue.
            /// </summary>
            public Task LaunchJobAsync(JobInfo jobInfo, Action<string> stdoutCallback, Action<string> stderrCallback)
            {
                
                // run the executable under time
                var newJobInfo = new JobInfo("time", $"{jobInfo.Executable} {jobInfo.Arguments}", jobInfo.Id, jobInfo.WorkingDirectory);
                void AddToCircularBuffer(string line)
                {
                    _stdout.Enqueue(line);
                    if (_stdout.Count > _numLines)
                    {
                        _stdout.Dequeue();
                    }
                    // Each line is still passed on to the caller after buffering; stderr goes
                    // straight to the caller's callback without buffering.
                    stdoutCallback(line);
                }
                return _jobLauncher.LaunchJobAsync(newJobInfo, AddToCircularBuffer, stderrCallback);
            }

            public object GetResourcesUsedForLastJob()
            {
                return null;
            }
        }
    }
}
