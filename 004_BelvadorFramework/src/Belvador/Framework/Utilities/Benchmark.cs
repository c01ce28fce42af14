using System;
using System.Diagnostics;

namespace Belvador.Framework.Utilities
{
    /// <summary>
    /// Measures the time since it was made.
    /// </summary>
    public class Benchmark
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public TimeSpan GetElapsedTime()
        {
            return _stopwatch.Elapsed;
        }
    }
}
