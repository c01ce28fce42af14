using Ralnedex.Common.FileSystem;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// The folders of one reference genome.
    /// </summary>
    public class ReferenceGenome
    {
        public ReferenceGenome(IDirectoryLocation annotationDirectory)
        {
            AnnotationDirectory = annotationDirectory;
        }

        /// <summary>
        /// &lt;fasta folder&gt;/../../Annotation, or null when that folder does not exist.
        /// </summary>
        public IDirectoryLocation AnnotationDirectory { get; }
    }
}
