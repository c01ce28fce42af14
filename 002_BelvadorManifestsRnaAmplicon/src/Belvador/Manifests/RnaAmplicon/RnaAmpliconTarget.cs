namespace Belvador.Manifests.RnaAmplicon
{
    /// <summary>
    /// One row of the [Targets] section, with one alignment segment per Position value.
    /// </summary>
    public class RnaAmpliconTarget
    {
        /// <param name="targetStart">0-based (the file holds it 1-based).</param>
        /// <param name="negativeTargetNumber">True when targetNumber is negative; the reader derives
        /// it, the file does not hold it.</param>
        public RnaAmpliconTarget(string targetID, int targetNumber, TargetType targetType, bool negativeTargetNumber,
            string fullAmpliconSequence, int targetStart, int targetLength, AmpliconAlignmentSegment[] segments)
        {
            TargetID = targetID;
            TargetNumber = targetNumber;
            TargetType = targetType;
            NegativeTargetNumber = negativeTargetNumber;
            FullAmpliconSequence = fullAmpliconSequence;
            TargetStart = targetStart;
            TargetLength = targetLength;
            Segments = segments;
        }

        public string TargetID { get; }
        public int TargetNumber { get; }
        public TargetType TargetType { get; }
        public bool NegativeTargetNumber { get; }
        public string FullAmpliconSequence { get; }
        /// <summary>
        /// 0-based.
        /// </summary>
        public int TargetStart { get; }
        public int TargetLength { get; }
        public AmpliconAlignmentSegment[] Segments { get; }

        /// <summary>
        /// The ID with the target number and type, for messages.
        /// </summary>
        public string ExpressiveTargetID => $"{TargetID} (Target Number {TargetNumber}, {TargetType})";
    }
}
