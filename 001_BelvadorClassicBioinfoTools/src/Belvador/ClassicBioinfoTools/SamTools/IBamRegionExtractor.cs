using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    /// <summary>
    /// Extracts one region from each sample's BAM.
    /// </summary>
    public interface IBamRegionExtractor
    {
	/// <summary>
	/// Extracts the reads within only the given region of the input bam files.
	/// </summary>
	SampleSet<Bam> ExtractRegion(SampleSet<Bam> inbams, string Region, IDirectoryLocation workingFolder);
    }
}
