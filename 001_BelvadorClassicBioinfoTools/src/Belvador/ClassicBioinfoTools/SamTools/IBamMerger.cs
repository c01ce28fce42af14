/*
 * Merges each sample's list of BAMs into the per-sample location given.
 */
using System.Collections.Generic;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public interface IBamMerger
    {
	SampleSet<Bam> Merge(SampleSet<List<Bam>> inbamLists, SampleSet<IFileLocation> mergedBamLocs);
    }
}
