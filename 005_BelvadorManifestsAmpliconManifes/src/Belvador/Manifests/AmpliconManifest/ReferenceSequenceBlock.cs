/*
 * Builds merged stretches of amplicon sequence. Each block starts from one target's
 * strand-oriented full amplicon. Blocks order by chromosome, then by start. AssimilateBlock folds
 * another block into this one, extending Sequence and the per-base target map and recording each
 * absorbed target with its offset. The other block must start no later than one past this block's
 * end, or the Substring offset goes negative.
 */
using System;
using System.Collections.Generic;
using Ralnedex.Common;

namespace Belvador.Manifests.AmpliconManifest
{
    public class ReferenceSequenceBlock : IComparable
    {
        public string Chromosome;
        public int StartPosition;
        public int EndPosition;
        public string Sequence;
        /// <summary>
        /// Holds one entry per base of Sequence, naming the target that supplied that base.
        /// </summary>
        public ProbeSetTarget[] PositionToTarget;
        public bool IsReferenceAlignment;
        public List<ProbeSetTarget> Targets = new List<ProbeSetTarget>();
        /// <summary>
        /// Each target's start offset within Sequence, kept index-parallel to Targets.
        /// </summary>
        public List<int> TargetStartPositions = new List<int>();

        public ReferenceSequenceBlock(ProbeSetTarget target)
        {
            Chromosome = target.Chromosome;
            StartPosition = target.StartPosition;
            EndPosition = target.EndPosition;
            IsReferenceAlignment = (target.ReferenceAlignment != null);
            Sequence = target.ReverseStrand ? target.FullReverseSequence : target.FullAmpliconSequence;
            // In a fresh block every base maps to the single target, which starts at offset 0.
            PositionToTarget = new ProbeSetTarget[Sequence.Length];
            for (int i = 0; i < PositionToTarget.Length; i++)
            {
                PositionToTarget[i] = target;
            }
            Targets.Add(target);
            TargetStartPositions.Add(0);
        }

        int IComparable.CompareTo(object obj)
        {
            var other = (ReferenceSequenceBlock)obj;
            // Uses culture-sensitive string comparison, so chromosomes sort textually and "chr10"
            // comes before "chr2".
            int chrComp = string.Compare(Chromosome, other.Chromosome);
            if (chrComp != 0)
                return chrComp;
            if (StartPosition < other.StartPosition)
                return -1;
            if (StartPosition > other.StartPosition)
                return 1;
            return 0;
        }

        public void AssimilateBlock(ReferenceSequenceBlock otherBlock)
        {
            var oldEndPosition = EndPosition;
            // If the other block ends inside this one, Sequence and the map stay as they are, and
            // only its targets are appended below.
            if (otherBlock.EndPosition > EndPosition)
            {
                // Appends only the bases past the old end. For example, this block 100–150 and
                // other block 140–170 give a Substring index of 151 − 140 = 11, adding positions
                // 151–170.
                Sequence += otherBlock.Sequence.Substring(oldEndPosition + 1 - otherBlock.StartPosition);
                EndPosition = otherBlock.EndPosition;
                var oldPositionToTarget = PositionToTarget;
                PositionToTarget = new ProbeSetTarget[Sequence.Length];
                Array.Copy(oldPositionToTarget, PositionToTarget, oldPositionToTarget.Length);
                Array.Copy(otherBlock.PositionToTarget,
                    oldEndPosition + 1 - otherBlock.StartPosition,
                    PositionToTarget,
                    oldPositionToTarget.Length,
                    PositionToTarget.Length - oldPositionToTarget.Length);
            }

            for (int overlappingTargetIndex = 0; overlappingTargetIndex < otherBlock.Targets.Count; overlappingTargetIndex++)
            {
                Targets.Add(otherBlock.Targets[overlappingTargetIndex]);
                // Offsets are rebased to this block's start. A target at offset 0 in a block
                // starting at 140, merged into one starting at 100, is recorded at 40.
                TargetStartPositions.Add(otherBlock.TargetStartPositions[overlappingTargetIndex]
                    + (otherBlock.StartPosition - StartPosition));
            }
        }
    }
}
