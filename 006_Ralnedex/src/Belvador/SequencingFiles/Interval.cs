using System.Collections.Generic;
using System.Linq;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// A stretch of one chromosome, 1-based with both ends inclusive: 100..199 holds 100 bases.
    /// </summary>
    public class Interval
    {
        public int OneBasedStart;
        public int OneBasedEnd;

        public Interval(int oneBasedStart, int oneBasedEnd)
        {
            OneBasedStart = oneBasedStart;
            OneBasedEnd = oneBasedEnd;
        }
    }

    public static class IntervalExtensions
    {
        /// <summary>
        /// Sorts the intervals by start and merges those that share at least one base, so
        /// 100..200 and 150..300 give 100..300, while 100..200 and 201..300 stay apart. The
        /// input intervals are not changed.
        /// </summary>
        public static IEnumerable<Interval> GetMergedIntervals(this IEnumerable<Interval> intervals)
        {
            var merged = new List<Interval>();
            foreach (var interval in intervals.OrderBy(interval => interval.OneBasedStart))
            {
                var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && interval.OneBasedStart <= last.OneBasedEnd)
                {
                    if (interval.OneBasedEnd > last.OneBasedEnd) last.OneBasedEnd = interval.OneBasedEnd;
                }
                else
                {
                    merged.Add(new Interval(interval.OneBasedStart, interval.OneBasedEnd));
                }
            }
            return merged;
        }
    }
}
