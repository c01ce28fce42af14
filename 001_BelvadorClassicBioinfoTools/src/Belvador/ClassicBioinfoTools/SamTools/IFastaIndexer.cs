using Ralnedex.Common.FileSystem;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    /// <summary>
    /// Builds the reference index used by the aligner.
    /// </summary>
    public interface IFastaIndexer
    {
	/// <summary>
	/// Indexes reference fasta for BWA.
	/// </summary>
	/// <returns>File location of output index.</returns>
	IFileLocation Index(IFileLocation fastaFile);
    }
}
