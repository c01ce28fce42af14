using System;
using System.Threading.Tasks;

namespace Belvador.Framework.DataTypes
{
    /// <summary>
    /// Per-sample projections and joins. Every result keeps the samples, and their order, of the first set.
    /// </summary>
    public static class SampleSetExtensions
    {
        public static SampleSet<R> SelectData<T, R>(this SampleSet<T> sampleSet, Func<T, R> selector)
        {
            return sampleSet.SelectData((sample, value) => selector(value));
        }

        public static SampleSet<R> SelectData<T, R>(this SampleSet<T> sampleSet, Func<SampleInfo, T, R> selector)
        {
            var result = new SampleSet<R>();
            foreach (var pair in sampleSet)
                result.Add(pair.Key, selector(pair.Key, pair.Value));
            return result;
        }

        public static SampleSet<R> SelectSamples<T, R>(this SampleSet<T> sampleSet, Func<SampleInfo, R> selector)
        {
            return sampleSet.SelectData((sample, value) => selector(sample));
        }

        /// <summary>
        /// Matches samples by key: every sample of the first set must be in the other, or the lookup throws.
        /// </summary>
        public static SampleSet<Z> Join<A, B, Z>(this SampleSet<A> sampleSet, SampleSet<B> other, Func<A, B, Z> selector)
        {
            return sampleSet.Join(other, (sample, a, b) => selector(a, b));
        }

        public static SampleSet<Z> Join<A, B, Z>(this SampleSet<A> sampleSet, SampleSet<B> other, Func<SampleInfo, A, B, Z> selector)
        {
            return sampleSet.SelectData((sample, a) => selector(sample, a, other[sample]));
        }

        public static SampleSet<Z> Join<A, B, C, Z>(this SampleSet<A> sampleSet, SampleSet<B> second, SampleSet<C> third, Func<A, B, C, Z> selector)
        {
            return sampleSet.Join(second, third, (sample, a, b, c) => selector(a, b, c));
        }

        public static SampleSet<Z> Join<A, B, C, Z>(this SampleSet<A> sampleSet, SampleSet<B> second, SampleSet<C> third, Func<SampleInfo, A, B, C, Z> selector)
        {
            return sampleSet.SelectData((sample, a) => selector(sample, a, second[sample], third[sample]));
        }

        /// <summary>
        /// Wraps each value as a completed task.
        /// </summary>
        public static SampleSet<Task<T>> AsTasks<T>(this SampleSet<T> sampleSet)
        {
            return sampleSet.SelectData(value => Task.FromResult(value));
        }
    }
}
