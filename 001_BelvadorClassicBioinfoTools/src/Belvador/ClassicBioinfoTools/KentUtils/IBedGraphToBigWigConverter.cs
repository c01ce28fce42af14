/*
 * Converts a bedGraph file to bigWig using genome metadata and an output directory.
 */
using Ralnedex.Common.FileSystem;
using Belvador.SequencingFiles;

namespace Belvador.ClassicBioinfoTools.KentUtils
{
    public interface IBedGraphToBigWigConverter
    {
	IFileLocation Convert(IFileLocation sourceFile, GenomeMetadata genomeMetadata, IDirectoryLocation outputDirectory);
    }
}
