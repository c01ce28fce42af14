using System;

namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// The processors and memory (in GB) a piece of work asks for. The work doer turns it into a grant with GetGrant.
    /// </summary>
    public class WorkResourceRequest
    {
        private enum Shape
        {
            Exact,
            Linear,
            Rectangular
        }

        private readonly Shape _shape;
        private readonly int _minProcessors;
        private readonly double _minMemoryGB;
        private readonly int _maxProcessors;
        // The memory per processor above the minimum (Linear) or the memory ceiling (Rectangular).
        private readonly double _memoryGB;

        private WorkResourceRequest(Shape shape, int minProcessors, double minMemoryGB, int maxProcessors, double memoryGB)
        {
            _shape = shape;
            _minProcessors = minProcessors;
            _minMemoryGB = minMemoryGB;
            _maxProcessors = maxProcessors;
            _memoryGB = memoryGB;
        }

        /// <summary>
        /// Exactly this many processors (a fraction counts as a whole one) and this much memory.
        /// </summary>
        public static WorkResourceRequest CreateExact(double numProcessors, double memoryGB = 1.0)
        {
            int processors = (int)Math.Ceiling(numProcessors);
            return new WorkResourceRequest(Shape.Exact, processors, memoryGB, processors, memoryGB);
        }

        /// <summary>
        /// From minProcessors up to maxProcessors; the memory grows from minMemoryGB by memoryGBPerProcessor for each processor above the minimum.
        /// </summary>
        public static WorkResourceRequest CreateLinear(int minProcessors, double minMemoryGB, int maxProcessors, double memoryGBPerProcessor)
        {
            return new WorkResourceRequest(Shape.Linear, minProcessors, minMemoryGB, maxProcessors, memoryGBPerProcessor);
        }

        /// <summary>
        /// From minProcessors up to maxProcessors and from minMemoryGB up to maxMemoryGB: the most that is available within the maxima.
        /// </summary>
        public static WorkResourceRequest CreateRectangular(int minProcessors, double minMemoryGB, int maxProcessors, double maxMemoryGB)
        {
            return new WorkResourceRequest(Shape.Rectangular, minProcessors, minMemoryGB, maxProcessors, maxMemoryGB);
        }

        /// <summary>
        /// The processors the work needs before it can start, on a machine of totalProcessors.
        /// </summary>
        internal int GetMinProcessors(int totalProcessors)
        {
            return Math.Max(1, Math.Min(_minProcessors, totalProcessors));
        }

        /// <summary>
        /// The grant when freeProcessors (at least GetMinProcessors) are free on a machine with machineMemoryGB.
        /// </summary>
        internal WorkResources GetGrant(int freeProcessors, int totalProcessors, double machineMemoryGB)
        {
            int minProcessors = GetMinProcessors(totalProcessors);
            int processors = Math.Max(minProcessors, Math.Min(_maxProcessors, freeProcessors));
            switch (_shape)
            {
                case Shape.Exact:
                    return new WorkResources(processors, Math.Min(_minMemoryGB, machineMemoryGB));
                case Shape.Linear:
                    return new WorkResources(processors, _minMemoryGB + (processors - minProcessors) * _memoryGB);
                default:
                    return new WorkResources(processors, Math.Min(_memoryGB, machineMemoryGB));
            }
        }
    }
}
