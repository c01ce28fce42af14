using System.IO;
using Ralnedex.Common.FileSystem;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// Finds the folders of a reference genome laid out as
    /// &lt;genome&gt;/Sequence/WholeGenomeFasta and &lt;genome&gt;/Annotation.
    /// </summary>
    public class ReferenceGenomeFactory
    {
        /// <param name="fastaFolder">The folder that holds the genome FASTA (WholeGenomeFasta).</param>
        public ReferenceGenome GetReferenceGenome(IDirectoryLocation fastaFolder)
        {
            var annotationPath = Path.GetFullPath(Path.Combine(fastaFolder.FullName, "..", "..", "Annotation"));
            return new ReferenceGenome(Directory.Exists(annotationPath) ? new DirectoryLocation(annotationPath) : null);
        }
    }
}
