/*
 * Splits the read-bases column of an mpileup record into a list of upper-cased allele strings.
 * Alleles walks the string with a shared index and a pending base held in beginningOfNextAllele.
 * The helpers take both by ref, so each one may consume extra characters and then either flush the
 * pending base to the list or extend it. A base stays pending until the next character shows
 * whether an insertion follows; it is added once the following base, deletion or end of string is
 * seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    class MpileupBases
    {
        public static List<string> Alleles(string readBases)
        {
            var alleles = new List<string>();
            var index = 0;
            string beginningOfNextAllele = "";

            // For "A+2CGt-1Ac*" the result is ACG, T, -, C, -. The insertion joins its base, a
            // deletion adds the pending base and then "-", and '*' does the same.
            while (index < readBases.Length)
            {
                var nextChar = readBases[index++];
                switch (nextChar)
                {
                    // Read-end markers carry no allele and leave the pending base untouched.
                    case '$':
                        break;
                    case '+':
                        ProcessInsertion(alleles, ref index, ref beginningOfNextAllele, readBases);
                        break;
                    case '-':
                        ProcessDeletion(alleles, ref index, ref beginningOfNextAllele, readBases);
                        break;
                    case '^':
                        // start of a read: skip the mapping quality character that follows
                        index++;
                        break;
                    case '*':
                        ProcessSpanningDeletion(alleles, ref beginningOfNextAllele);
                        break;
                    case 'A':
                    case 'C':
                    case 'G':
                    case 'T':
                    case 'N':
                    case 'a':
                    case 'c':
                    case 'g':
                    case 't':
                    case 'n':
                        ProcessBase(alleles, ref beginningOfNextAllele, nextChar);
                        break;
                    // Any other character stops the whole parse, including a '.' or ',' that was
                    // not first rewritten to a base.
                    default:
                        throw new Exception("Unexpected base in mpileup");
                }
            }
            // Flushes the last pending base, which no later character is left to add.
            if (beginningOfNextAllele != "")
            {
                AddCompletedAllele(alleles, beginningOfNextAllele);
            }
            return alleles;
        }

        /// <summary>
        /// An insertion must follow a base. Its bases are appended to that base and the combined
        /// allele is added at once, so the next character starts fresh.
        /// </summary>
        private static void ProcessInsertion(List<string> alleles, ref int indexOfNextCharToConsume, ref string beginningOfNextAllele, string readBases)
        {
            if (beginningOfNextAllele.Length == 0)
            {
                throw new Exception($"ProcessInsertion called on {readBases} at offset {indexOfNextCharToConsume} with empty beginningOfNextAllele");
            }
            beginningOfNextAllele += GetIndelBases(readBases, ref indexOfNextCharToConsume);

            AddCompletedAllele(alleles, beginningOfNextAllele);
            beginningOfNextAllele = "";
        }

        /// <summary>
        /// The deleted bases are read only to move the index past them. The deletion is recorded as
        /// "-" whatever its length or sequence.
        /// </summary>
        private static void ProcessDeletion(List<string> alleles, ref int indexOfNextCharToConsume, ref string beginningOfNextAllele, string readBases)
        {
            if (beginningOfNextAllele.Length > 0)
            {
                AddCompletedAllele(alleles, beginningOfNextAllele);
            }
            GetIndelBases(readBases, ref indexOfNextCharToConsume);
            AddCompletedAllele(alleles, "-");
            beginningOfNextAllele = "";
        }

        private static string GetIndelBases(string readBases, ref int indexOfNextCharToConsume)
        {
            // Reads the digits, then exactly that many characters. Starting at the '2' of "+2CGt",
            // it returns "CG" and leaves the index on 't'; a length that runs past the end of the
            // string makes Substring throw.
            var length = GetIndelLength(readBases, ref indexOfNextCharToConsume);
            var indelBases = readBases.Substring(indexOfNextCharToConsume, length);
            indexOfNextCharToConsume += length;
            return indelBases;
        }

        /// <summary>
        /// Advances the shared index over consecutive digits and returns their value, leaving the
        /// index on the first inserted or deleted base.
        /// </summary>
        private static int GetIndelLength(string readBases, ref int indexOfNextCharToConsume)
        {
            var firstDigitIndex = indexOfNextCharToConsume;
            try
            {
                // char.IsDigit throws once the index reaches the end of the string, so digits with
                // nothing after them land in the catch below.
                while (char.IsDigit(readBases, indexOfNextCharToConsume))
                {
                    indexOfNextCharToConsume += 1;
                }
                if (indexOfNextCharToConsume == firstDigitIndex)
                {
                    throw new Exception("Did not find any digits");
                }
            }
            catch (Exception e)
            {
                throw new Exception($"Failed to parse an integer from {readBases} starting at offset {firstDigitIndex} and ending before tthe end of the string", e);
            }
            // do not use .Substring(first, last) as that is (first, length)
            return Convert.ToInt32(readBases.Substring(firstDigitIndex, (indexOfNextCharToConsume - firstDigitIndex)));
        }

        /// <summary>
        /// Handles '*' the same way as a deletion, but with no length or bases to skip.
        /// </summary>
        private static void ProcessSpanningDeletion(List<string> alleles, ref string beginningOfNextAllele)
        {
            if (beginningOfNextAllele.Length > 0)
            {
                AddCompletedAllele(alleles, beginningOfNextAllele);
            }
            AddCompletedAllele(alleles, "-");
            beginningOfNextAllele = "";
        }

        private static void ProcessBase(List<string> alleles, ref string beginningOfNextAllele, char nextChar)
        {
            if (beginningOfNextAllele.Length > 0)
            {
                AddCompletedAllele(alleles, beginningOfNextAllele);
            }
            beginningOfNextAllele = nextChar.ToString();
        }


        /// <summary>
        /// Upper-casing here is what lets forward and reverse reads share one count key.
        /// </summary>
        private static void AddCompletedAllele(List<string> alleles, string nextAllele)
        {
            alleles.Add(nextAllele.ToUpper());
        }
    }
}
