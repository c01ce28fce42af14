using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    /// <summary>
    /// Sorts each sample's BAM.
    /// </summary>
    public interface IBamSorter
    {
	/// <summary>
	/// Sorts all Bam files
	/// </summary>
	SampleSet<Bam> Sort(SampleSet<Bam> bams, IDirectoryLocation workingFolder);
    }
}
