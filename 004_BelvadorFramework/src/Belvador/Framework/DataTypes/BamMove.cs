using System;
using System.Linq;
using Belvador.SequencingFiles;
using Ralnedex.Common.FileSystem;

namespace Belvador.Framework.DataTypes
{
    public static class BamMove
    {
        /// <summary>
        /// Moves a set of bams from a certain location to other locations. The moved bams are returned.
        /// </summary>
        public static SampleSet<Bam> Move(this SampleSet<Bam> bams, Func<SampleInfo, IFileLocation> getBamPath)
        {
            var movedBams = new SampleSet<Bam>();
            foreach (var sampleBamPair in bams)
            {
                // Called once per sample, in the order of bams; the returned set holds the same
                // samples, each mapped to its bam's new location.
                IFileLocation bamPath = getBamPath(sampleBamPair.Key);
                movedBams[sampleBamPair.Key] = sampleBamPair.Value.Move(bamPath);
            }
            return movedBams;
        }
    }
}
