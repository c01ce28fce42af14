namespace Belvador.SequencingFiles
{
    /// <summary>
    /// One BAM record, as filled by BamReader.GetNextAlignment.
    /// </summary>
    public class BamAlignment
    {
        /// <summary>
        /// The reference index of the record, -1 for an unplaced read.
        /// </summary>
        public int RefID;
        /// <summary>
        /// The 0-based leftmost position.
        /// </summary>
        public int Position;
        public uint MapQuality;
        /// <summary>
        /// The SAM flag.
        /// </summary>
        public uint AlignmentFlag;
        public CigarAlignment CigarData = new CigarAlignment();

        /// <summary>
        /// False for secondary and supplementary alignments.
        /// </summary>
        public bool IsMainAlignment()
        {
            return (AlignmentFlag & 0x900) == 0;
        }

        public bool IsPaired()
        {
            return (AlignmentFlag & 0x1) != 0;
        }

        public bool IsMapped()
        {
            return (AlignmentFlag & 0x4) == 0;
        }

        public bool IsMateMapped()
        {
            return (AlignmentFlag & 0x8) == 0;
        }

        public bool IsFailedQC()
        {
            return (AlignmentFlag & 0x200) != 0;
        }

        public bool IsDuplicate()
        {
            return (AlignmentFlag & 0x400) != 0;
        }
    }
}
