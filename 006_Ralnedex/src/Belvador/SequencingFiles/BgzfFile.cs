/*
 * Holds the location of a bgzip-compressed file; the class only stores the location and never
 * opens it.
 */
using Ralnedex.Common.FileSystem;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// A bgzip-compressed (BGZF) file.
    /// </summary>
    public class BgzfFile
    {
        public BgzfFile(IFileLocation fileLocation)
        {
            FileLocation = fileLocation;
        }

        public IFileLocation FileLocation { get; }
    }
}
