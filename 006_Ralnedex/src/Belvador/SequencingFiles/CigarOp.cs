namespace Belvador.SequencingFiles
{
    /// <summary>
    /// One CIGAR operation: its type letter (M, I, D, N, S, H, P, =, X) and its length.
    /// </summary>
    public struct CigarOp
    {
        public char Type;
        public uint Length;

        public CigarOp(char type, uint length)
        {
            Type = type;
            Length = length;
        }

        public bool IsReadSpan()
        {
            return "MIS=X".IndexOf(Type) >= 0;
        }

        public bool IsReferenceSpan()
        {
            return "MDN=X".IndexOf(Type) >= 0;
        }

        public override string ToString()
        {
            return $"{Length}{Type}";
        }
    }
}
