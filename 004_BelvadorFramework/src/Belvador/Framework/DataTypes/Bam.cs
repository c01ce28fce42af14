using Belvador.SequencingFiles;
using Ralnedex.Common.FileSystem;

namespace Belvador.Framework.DataTypes
{
    /// <summary>
    /// A BAM file; its index is expected at the same path with ".bai" appended.
    /// </summary>
    public class Bam
    {
        public Bam(IFileLocation bamFile)
        {
            BamFile = bamFile;
        }

        public IFileLocation BamFile { get; }
        public IFileLocation Index => BamFile.AppendName(".bai");

        /// <summary>
        /// Whether the first record of the BAM is flagged as paired; false for a BAM without records.
        /// </summary>
        public bool IsPairedEnd
        {
            get
            {
                using (var reader = new BamReader(BamFile.FullName))
                {
                    var alignment = new BamAlignment();
                    return reader.GetNextAlignment(ref alignment, true) && alignment.IsPaired();
                }
            }
        }

        /// <summary>
        /// Moves the BAM, and its index when there is one, to destination, leaving links at the old paths.
        /// </summary>
        public Bam Move(IFileLocation destination)
        {
            var moved = new Bam(destination);
            if (Index.Exists)
                Index.MoveAndLink(moved.Index);
            BamFile.MoveAndLink(destination);
            return moved;
        }
    }
}
