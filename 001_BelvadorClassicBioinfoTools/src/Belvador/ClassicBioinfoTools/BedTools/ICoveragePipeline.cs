using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;

namespace Belvador.ClassicBioinfoTools.BedTools
{
    /// <summary>
    /// Computes coverage per sample.
    /// </summary>
    public interface ICoveragePipeline
    {
	/// <summary>
	/// Generates per-sample coverage information for a set of input files
	/// </summary>
	/// <param name="inputs">Input files (required)</param>
	/// <param name="outputFolder">Directory to output to</param>
	/// <returns>A CoverageOutput object for each input object</returns>
	SampleSet<CoverageOutput> Run(SampleSet<CoverageInput> inputs, IDirectoryLocation outputFolder);
    }
}
