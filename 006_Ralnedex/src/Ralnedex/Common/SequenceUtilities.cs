using System.Text;

namespace Ralnedex.Common
{
    public static class SequenceUtilities
    {
        /// <summary>
        /// Reverses the sequence and complements each base (A-T, C-G), keeping its case.
        /// Any other character, such as N, is kept as it is.
        /// </summary>
        public static string GetReverseComplement(string sequence)
        {
            var reverseComplement = new StringBuilder(sequence.Length);
            for (int index = sequence.Length - 1; index >= 0; index--)
            {
                reverseComplement.Append(GetComplement(sequence[index]));
            }
            return reverseComplement.ToString();
        }

        private static char GetComplement(char nucleotide)
        {
            switch (nucleotide)
            {
                case 'A': return 'T';
                case 'T': return 'A';
                case 'C': return 'G';
                case 'G': return 'C';
                case 'a': return 't';
                case 't': return 'a';
                case 'c': return 'g';
                case 'g': return 'c';
                default: return nucleotide;
            }
        }
    }
}
