/*
 * Extension methods that let a SampleSet build up asynchronous values as flat tuples. Every Join
 * overload combines each sample's data with one more value: a plain value, a shared Task, another
 * SampleSet, or a SampleSet of Tasks. The result is a SampleSet whose data is a Task of a tuple
 * one element longer, up to six elements. Joins with a single value go through SelectData with a
 * per-sample function, and joins with another set pass a combining lambda to the SampleSet's own
 * Join. The SelectData overloads at the end unpack such a tuple task and pass its parts, with the
 * SampleInfo, to a selector.
 */
using System;
using System.Threading.Tasks;
using Belvador.Framework.DataTypes;

namespace Belvador.Framework.WorkManagement
{
    public static class SampleSetTaskTupleExtensions
    {
        /// <summary>
        /// The Join methods are not async themselves; every await lives inside the per-sample
        /// function. All samples await the same item task, so its work is not repeated per sample,
        /// since awaiting a Task only reads its outcome. If item faults or is cancelled, every task
        /// built here ends the same way.
        /// </summary>
        public static SampleSet<Task<(A, B)>> Join<A, B>(this SampleSet<A> sampleSet, Task<B> item)
        {
            // ConfigureAwait(false) lets the continuation resume without the caller's
            // synchronization context. For example, a sample holding 3 and an item finishing with
            // "ok" yield a task that completes with (3, "ok").
            async Task<(A, B)> JoinItem(A a) => (a, await item.ConfigureAwait(false));
            return sampleSet.SelectData(JoinItem);
        }

        /// <summary>
        /// When a sample already holds a 2-tuple, C# overload resolution prefers this overload over
        /// the single-value one above because its parameter type is more specific. So the tuple
        /// grows flat instead of nesting: (1, "x") joined with a task of 2.5 gives (1, "x", 2.5),
        /// not ((1, "x"), 2.5).
        /// </summary>
        public static SampleSet<Task<(A, B, C)>> Join<A, B, C>(this SampleSet<(A, B)> sampleSet, Task<C> item)
        {
            async Task<(A, B, C)> JoinItem((A a, B b) ab) => (ab.a, ab.b, await item.ConfigureAwait(false));
            return sampleSet.SelectData(JoinItem);
        }

        public static SampleSet<Task<(A, B, C, D)>> Join<A, B, C, D>(this SampleSet<(A, B, C)> sampleSet, Task<D> item)
        {
            async Task<(A, B, C, D)> JoinItem((A a, B b, C c) abc) => (abc.a, abc.b, abc.c, await item.ConfigureAwait(false));
            return sampleSet.SelectData(JoinItem);
        }

        public static SampleSet<Task<(A, B, C, D, E)>> Join<A, B, C, D, E>(this SampleSet<(A, B, C, D)> sampleSet, Task<E> item)
        {
            async Task<(A, B, C, D, E)> JoinItem((A a, B b, C c, D d) abcd) => (abcd.a, abcd.b, abcd.c, abcd.d, await item.ConfigureAwait(false));
            return sampleSet.SelectData(JoinItem);
        }

        public static SampleSet<Task<(A, B, C, D, E, F)>> Join<A, B, C, D, E, F>(this SampleSet<(A, B, C, D, E)> sampleSet, Task<F> item)
        {
            async Task<(A, B, C, D, E, F)> JoinItem((A a, B b, C c, D d, E e) abcde) => (abcde.a, abcde.b, abcde.c, abcde.d, abcde.e, await item.ConfigureAwait(false));
            return sampleSet.SelectData(JoinItem);
        }

        /// <summary>
        /// Which sample of other meets which sample of this set is decided by the SampleSet's Join
        /// that takes a combining function. This lambda only awaits the matched task from other and
        /// places its result beside a.
        /// </summary>
        public static SampleSet<Task<(A, B)>> Join<A, B>(this SampleSet<A> sampleSet, SampleSet<Task<B>> other) =>
                sampleSet.Join(other, async (a, item) => (a, await item.ConfigureAwait(false)));

        /// <summary>
        /// The tuple elements are copied out one by one so the result stays a flat triple rather
        /// than a pair holding a pair.
        /// </summary>
        public static SampleSet<Task<(A, B, C)>> Join<A, B, C>(this SampleSet<(A, B)> sampleSet, SampleSet<Task<C>> other) =>
            sampleSet.Join(other, async (item, c) => (item.Item1, item.Item2, await c.ConfigureAwait(false)));

        public static SampleSet<Task<(A, B, C, D)>> Join<A, B, C, D>(this SampleSet<(A, B, C)> sampleSet, SampleSet<Task<D>> other) =>
            sampleSet.Join(other, async (item, d) => (item.Item1, item.Item2, item.Item3, await d.ConfigureAwait(false)));

        public static SampleSet<Task<(A, B, C, D, E)>> Join<A, B, C, D, E>(this SampleSet<(A, B, C, D)> sampleSet, SampleSet<Task<E>> other) =>
            sampleSet.Join(other, async (item, e) => (item.Item1, item.Item2, item.Item3, item.Item4, await e.ConfigureAwait(false)));

        public static SampleSet<Task<(A, B, C, D, E, F)>> Join<A, B, C, D, E, F>(this SampleSet<(A, B, C, D, E)> sampleSet, SampleSet<Task<F>> other) =>
            sampleSet.Join(other, async (item, f) => (item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, await f.ConfigureAwait(false)));

        /// <summary>
        /// The sample's own task is awaited, and item is appended unchanged. For a reference type,
        /// this means the same object sits in the tuple of every sample.
        /// </summary>
        public static SampleSet<Task<(A, B)>> Join<A, B>(this SampleSet<Task<A>> sampleSet, B item) =>
            sampleSet.SelectData(async aTask => (await aTask.ConfigureAwait(false), item));

        /// <summary>
        /// The finished tuple is deconstructed and rebuilt with item at the end, which keeps the
        /// arity growing by one: a task of (a, b) becomes a task of (a, b, item).
        /// </summary>
        public static SampleSet<Task<(A, B, C)>> Join<A, B, C>(this SampleSet<Task<(A, B)>> sampleSet, C item) =>
            sampleSet.SelectData(async task => { var (a, b) = await task.ConfigureAwait(false); return (a, b, item); } );

        public static SampleSet<Task<(A, B, C, D)>> Join<A, B, C, D>(this SampleSet<Task<(A, B, C)>> sampleSet, D item) =>
            sampleSet.SelectData(async task => { var (a, b, c) = await task.ConfigureAwait(false); return (a, b, c, item); });

        public static SampleSet<Task<(A, B, C, D, E)>> Join<A, B, C, D, E>(this SampleSet<Task<(A, B, C, D)>> sampleSet, E item) =>
            sampleSet.SelectData(async task => { var (a, b, c, d) = await task.ConfigureAwait(false); return (a, b, c, d, item); });

        public static SampleSet<Task<(A, B, C, D, E, F)>> Join<A, B, C, D, E, F>(this SampleSet<Task<(A, B, C, D, E)>> sampleSet, F item) =>
            sampleSet.SelectData(async task => { var (a, b, c, d, e) = await task.ConfigureAwait(false); return (a, b, c, d, e, item); });

        /// <summary>
        /// Only this set's data is a task here. The matched value b from other is not awaited and
        /// goes into the tuple as it is.
        /// </summary>
        public static SampleSet<Task<(A, B)>> Join<A, B>(this SampleSet<Task<A>> sampleSet, SampleSet<B> other) =>
            sampleSet.Join(other, async (aTask, b) => (await aTask.ConfigureAwait(false), b));

        public static SampleSet<Task<(A, B, C)>> Join<A, B, C>(this SampleSet<Task<(A, B)>> sampleSet, SampleSet<C> other) =>
            sampleSet.Join(other, async (task, c) => { var (a, b) = await task.ConfigureAwait(false); return (a, b, c); });

        public static SampleSet<Task<(A, B, C, D)>> Join<A, B, C, D>(this SampleSet<Task<(A, B, C)>> sampleSet, SampleSet<D> other) =>
            sampleSet.Join(other, async (task, d) => { var (a, b, c) = await task.ConfigureAwait(false); return (a, b, c, d); });

        public static SampleSet<Task<(A, B, C, D, E)>> Join<A, B, C, D, E>(this SampleSet<Task<(A, B, C, D)>> sampleSet, SampleSet<E> other) =>
            sampleSet.Join(other, async (task, e) => { var (a, b, c, d) = await task.ConfigureAwait(false); return (a, b, c, d, e); });

        public static SampleSet<Task<(A, B, C, D, E, F)>> Join<A, B, C, D, E, F>(this SampleSet<Task<(A, B, C, D, E)>> sampleSet, SampleSet<F> other) =>
            sampleSet.Join(other, async (task, f) => { var (a, b, c, d, e) = await task.ConfigureAwait(false); return (a, b, c, d, e, f); });

        /// <summary>
        /// Both the sample's task and the shared item are awaited, the sample's first. If the
        /// sample's task faults, the second await is never reached, so the resulting task carries
        /// the sample's exception. C# picks this overload over the plain-value one when item is a
        /// Task, which keeps the item from ending up in the tuple unawaited.
        /// </summary>
        public static SampleSet<Task<(A, B)>> Join<A, B>(this SampleSet<Task<A>> sampleSet, Task<B> item)
        {
            async Task<(A, B)> JoinItem(Task<A> aTask) => (await aTask.ConfigureAwait(false), await item.ConfigureAwait(false));
            return sampleSet.SelectData(JoinItem);
        }

        /// <summary>
        /// The same two-task join, applied to a sample whose task yields a pair; the pair's parts
        /// come first in the resulting triple.
        /// </summary>
        public static SampleSet<Task<(A, B, C)>> Join<A, B, C>(this SampleSet<Task<(A, B)>> sampleSet, Task<C> item)
        {
            async Task<(A, B, C)> JoinItem(Task<(A, B)> task)
            {
                var (a, b) = await task.ConfigureAwait(false);
                // The shared item is awaited only after the sample's tuple is available, so a slow
                // item delays every sample's result by the same amount.
                return (a, b, await item.ConfigureAwait(false));
            }
            return sampleSet.SelectData(JoinItem);
        }

        public static SampleSet<Task<(A, B, C, D)>> Join<A, B, C, D>(this SampleSet<Task<(A, B, C)>> sampleSet, Task<D> item)
        {
            async Task<(A, B, C, D)> JoinItem(Task<(A, B, C)> task)
            {
                var (a, b, c) = await task.ConfigureAwait(false);
                return (a, b, c, await item.ConfigureAwait(false));
            }
            return sampleSet.SelectData(JoinItem);
        }

        public static SampleSet<Task<(A, B, C, D, E)>> Join<A, B, C, D, E>(this SampleSet<Task<(A, B, C, D)>> sampleSet, Task<E> item)
        {
            async Task<(A, B, C, D, E)> JoinItem(Task<(A, B, C, D)> task)
            {
                var (a, b, c, d) = await task.ConfigureAwait(false);
                return (a, b, c, d, await item.ConfigureAwait(false));
            }
            return sampleSet.SelectData(JoinItem);
        }

        public static SampleSet<Task<(A, B, C, D, E, F)>> Join<A, B, C, D, E, F>(this SampleSet<Task<(A, B, C, D, E)>> sampleSet, Task<F> item)
        {
            async Task<(A, B, C, D, E, F)> JoinItem(Task<(A, B, C, D, E)> task)
            {
                var (a, b, c, d, e) = await task.ConfigureAwait(false);
                return (a, b, c, d, e, await item.ConfigureAwait(false));
            }
            return sampleSet.SelectData(JoinItem);
        }

        /// <summary>
        /// Both sides are tasks, and the left one is awaited first. If it faults, the right task's
        /// outcome is not observed by this lambda, and the resulting task fails with the left
        /// exception.
        /// </summary>
        public static SampleSet<Task<(A, B)>> Join<A, B>(this SampleSet<Task<A>> sampleSet, SampleSet<Task<B>> other)
            => sampleSet.Join(other,
                async (aTask, bTask) => (await aTask.ConfigureAwait(false), await bTask.ConfigureAwait(false))
            );

        /// <summary>
        /// The left tuple is deconstructed before cTask is awaited, so its parts are ready as soon
        /// as the right-hand value arrives.
        /// </summary>
        public static SampleSet<Task<(A, B, C)>> Join<A, B, C>(this SampleSet<Task<(A, B)>> sampleSet, SampleSet<Task<C>> other)
            => sampleSet.Join(other,
                async (task, cTask) =>
                {
                    var (a, b) = await task.ConfigureAwait(false);
                    return (a, b, await cTask.ConfigureAwait(false));
                }
            );

        public static SampleSet<Task<(A, B, C, D)>> Join<A, B, C, D>(this SampleSet<Task<(A, B, C)>> sampleSet, SampleSet<Task<D>> other)
            => sampleSet.Join(other,
                async (task, d) =>
                {
                    var (a, b, c) = await task.ConfigureAwait(false);
                    return (a, b, c, await d.ConfigureAwait(false));
                }
            );

        public static SampleSet<Task<(A, B, C, D, E)>> Join<A, B, C, D, E>(this SampleSet<Task<(A, B, C, D)>> sampleSet, SampleSet<Task<E>> other)
            => sampleSet.Join(other,
                async (task, e) =>
                {
                    var (a, b, c, d) = await task.ConfigureAwait(false);
                    return (a, b, c, d, await e.ConfigureAwait(false));
                }
            );

        /// <summary>
        /// Six is the longest tuple any Join in this class produces, so joining onto a five-element
        /// tuple is the last step of the chain.
        /// </summary>
        public static SampleSet<Task<(A, B, C, D, E, F)>> Join<A, B, C, D, E, F>(this SampleSet<Task<(A, B, C, D, E)>> sampleSet, SampleSet<Task<F>> other)
            => sampleSet.Join(other,
               async (task, f) =>
               {
                   var (a, b, c, d, e) = await task.ConfigureAwait(false);
                   return (a, b, c, d, e, await f.ConfigureAwait(false));
               }
           );

        /// <summary>
        /// The SampleInfo that the underlying SelectData overload supplies for each sample is
        /// forwarded unchanged to the selector. The selector receives the tuple's parts as separate
        /// arguments instead of a tuple.
        /// </summary>
        public static SampleSet<Task<Z>> SelectData<A, B, Z>(this SampleSet<Task<(A, B)>> sampleSet,
            Func<SampleInfo, A, B, Z> selector)
        {
            async Task<Z> SelectTask(SampleInfo s, Task<(A, B)> task)
            {
                var (a, b) = await task.ConfigureAwait(false);
                // The selector runs only after the tuple task completes, and because of
                // ConfigureAwait(false) it may run off the caller's context. An exception from the
                // selector faults the returned Task<Z> instead of escaping SelectData.
                return selector(s, a, b);
            }
            return sampleSet.SelectData(SelectTask);
        }

        /// <summary>
        /// The same unpacking for three-element tuples, such as those produced by the Join
        /// overloads above on pairs.
        /// </summary>
        public static SampleSet<Task<Z>> SelectData<A, B, C, Z>(this SampleSet<Task<(A, B, C)>> sampleSet,
            Func<SampleInfo, A, B, C, Z> selector)
        {
            async Task<Z> SelectTask(SampleInfo s, Task<(A, B, C)> task)
            {
                var (a, b, c) = await task.ConfigureAwait(false);
                return selector(s, a, b, c);
            }
            return sampleSet.SelectData(SelectTask);
        }

        public static SampleSet<Task<Z>> SelectData<A, B, C, D, Z>(this SampleSet<Task<(A, B, C, D)>> sampleSet,
            Func<SampleInfo, A, B, C, D, Z> selector)
        {
            async Task<Z> SelectTask(SampleInfo s, Task<(A, B, C, D)> task)
            {
                var (a, b, c, d) = await task.ConfigureAwait(false);
                return selector(s, a, b, c, d);
            }
            return sampleSet.SelectData(SelectTask);
        }

        public static SampleSet<Task<Z>> SelectData<A, B, C, D, E, Z>(this SampleSet<Task<(A, B, C, D, E)>> sampleSet,
            Func<SampleInfo, A, B, C, D, E, Z> selector)
        {
            async Task<Z> SelectTask(SampleInfo s, Task<(A, B, C, D, E)> task)
            {
                var (a, b, c, d, e) = await task.ConfigureAwait(false);
                return selector(s, a, b, c, d, e);
            }
            return sampleSet.SelectData(SelectTask);
        }

        /// <summary>
        /// The six-element overload matches the largest tuple the Join overloads build. For
        /// example, a task of (1, 2, 3, 4, 5, 6) reaches the selector as s, 1, 2, 3, 4, 5 and 6.
        /// </summary>
        public static SampleSet<Task<Z>> SelectData<A, B, C, D, E, F, Z>(this SampleSet<Task<(A, B, C, D, E, F)>> sampleSet,
            Func<SampleInfo, A, B, C, D, E, F, Z> selector)
        {
            async Task<Z> SelectTask(SampleInfo s, Task<(A, B, C, D, E, F)> task)
            {
                var (a, b, c, d, e, f) = await task.ConfigureAwait(false);
                return selector(s, a, b, c, d, e, f);
            }
            return sampleSet.SelectData(SelectTask);
        }
    }
}
