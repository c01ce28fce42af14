using Belvador.Framework.DataTypes;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    /// <summary>
    /// Indexes BAM files.
    /// </summary>
    public interface IBamIndexer
    {
	/// <summary>
	/// Generates .bai files for all <see cref="Bam"/> inputs.
	/// </summary>
	/// <returns>BamLocations containing the .bai file path.</returns>
	SampleSet<Bam> GenerateIndex(SampleSet<Bam> bams);
    }
}
