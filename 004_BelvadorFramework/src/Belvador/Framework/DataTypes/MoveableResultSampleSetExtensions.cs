/*
 * Extension methods move moveable results to new locations, sample by sample. The two SampleSet
 * overloads walk the destination keys, fetch the matching source entry and hand each pair to a
 * per-item Move, while the sequence overload pairs elements by position. MoveAndLink maps each
 * sample's file onto the destination for that sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralnedex.Common.FileSystem;

namespace Belvador.Framework.DataTypes
{
    public static class MoveableResultSampleSetExtensions
    {
        /// <summary>
        /// Move all files associated with the source samples to the destination.
        /// </summary>
        public static SampleSet<T> Move<T>(this SampleSet<T> samples, SampleSet<T> destinations) where T: IMoveableResult<T>
        {
            var result = new SampleSet<T>();
            // Iteration is driven by destinations, so source samples without a destination are not
            // moved and do not appear in the result.
            foreach (SampleInfo destinationSample in destinations.Keys)
                result.Add(destinationSample, samples[destinationSample].Move(destinations[destinationSample]));
            return result;
        }
        /// <summary>
        /// Moves all elements in samples to the corresponding location in destinations.
        /// </summary>
        public static SampleSet<IEnumerable<T>> Move<T>(this SampleSet<IEnumerable<T>> samples, SampleSet<IEnumerable<T>> destinations) where T : IMoveableResult<T>
        {
            var result = new SampleSet<IEnumerable<T>>();
            // Each per-sample call resolves to the sequence overload below, so every sample's
            // source and destination lists must have equal length.
            foreach (SampleInfo destinationSample in destinations.Keys)
                result.Add(destinationSample, samples[destinationSample].Move(destinations[destinationSample]));
            return result;
        }
        /// <summary>
        /// Moves all elements in samples to the corresponding location in destinations.
        /// </summary>
        public static IEnumerable<T> Move<T>(this IEnumerable<T> samples, IEnumerable<T> destinations) where T : IMoveableResult<T>
        {
            // Both sequences are materialized once so counts can be compared before anything
            // moves; for example, 3 sources and 2 destinations throw with no move done.
            var samplesList = samples.ToList();
            var destinationsList = destinations.ToList();
            var result = new List<T>();
            if (samplesList.Count != destinationsList.Count)
                throw new Exception("Source and destination lists of IMoveableResult's must be the same length.");
            for (int i = 0; i < samplesList.Count; i++)
                result.Add(samplesList[i].Move(destinationsList[i]));
            return result;
        }

        public static SampleSet<IFileLocation> MoveAndLink(this SampleSet<IFileLocation> samples, SampleSet<IFileLocation> destinations)
        {
            // Each sample's file is paired with destinations[sample], so every source sample needs
            // an entry there.
            return samples.SelectData((sample, file) => file.MoveAndLink(destinations[sample]));
        }
    }
}
