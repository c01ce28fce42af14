/*
 * Describes one amplified STR locus: its primers, strand, left and right flanking sequences,
 * optional start and end sequences with seed offsets, repeat unit length and bracketed repeat unit
 * lists. All three constructors go through InitValues, which upper-cases every sequence, stores
 * the upper-cased SequenceUtilities.GetReverseComplement result beside each one, and splits the
 * repeat unit strings into arrays. After construction, SetSTRStartSequence and SetSTREndSequence
 * are the only members that refresh a reverse form. Writing a sequence property directly does not
 * update its partner.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Ralnedex.Common;

namespace Belvador.Manifests.ForenSeqManifest
{
    /// <summary>
    /// Holds information about a PCR amplified Target and its targeted STR Allele
    /// </summary>
    public class STRTargetInfo : TargetInfo
    {
        public uint STRRepeatUnitLength { get; set; }
        public int STRLengthOffset { get; set; }
        public string STRLeftRepeatUnitsString { get; set; }
        /// <summary>
        /// InitValues fills this from STRLeftRepeatUnitsString, and only InitValues does so;
        /// setting either property later does not update the other.
        /// </summary>
        public string[] STRLeftRepeatUnits { get; set; }
        public string STRRightRepeatUnitsString { get; set; }
        public string[] STRRightRepeatUnits { get; set; }

        public string STRStartSequence { get; set; }
        public string STRStartReverseSequence { get; set; }
        public string STREndSequence { get; set; }
        public string STREndReverseSequence { get; set; }

        public string LeftFlankSequence { get; set; }
        public string RightFlankSequence { get; set; }
        public string LeftFlankReverseSequence { get; set; }
        public string RightFlankReverseSequence { get; set; }
        public uint LeftFlankSeedOffset { get; set; }
        public uint RightFlankSeedOffset { get; set; }

        /// <summary>
        /// Passes empty strings rather than nulls, so every ToUpperInvariant call in InitValues has
        /// a value and both unit arrays come out empty.
        /// </summary>
        public STRTargetInfo() {
            InitValues( "", "" , "", false, "", "", 0, "", "", "","",0, 0, 0);
        }

        /// <summary>
        /// Leaves the start and end sequences empty, and sets the length offset and both seed
        /// offsets to zero.
        /// </summary>
        public STRTargetInfo(string locusID, string read1PrimerSequence, string read2PrimerSequence, bool reverseStrand, string leftFlankSequence, string rightFlankSequence, uint strRepeatUnitLength, string strLeftRepeatUnitsString, string strRightRepeatUnitsString)
        {
            InitValues( locusID, read1PrimerSequence, read2PrimerSequence, reverseStrand, leftFlankSequence, rightFlankSequence, strRepeatUnitLength, strLeftRepeatUnitsString, strRightRepeatUnitsString, "", "", 0, 0, 0);
        }

        public STRTargetInfo(string locusID, string read1PrimerSequence, string read2PrimerSequence, bool reverseStrand, string leftFlankSequence, string rightFlankSequence, uint strRepeatUnitLength, string strLeftRepeatUnitsString, string strRightRepeatUnitsString, string strStartSequence, string strEndSequence, int strLengthOffset, uint leftFlankSeedOffset, uint rightFlankSeedOffset)
        {
            InitValues( locusID, read1PrimerSequence, read2PrimerSequence, reverseStrand, leftFlankSequence, rightFlankSequence, strRepeatUnitLength, strLeftRepeatUnitsString, strRightRepeatUnitsString, strStartSequence, strEndSequence, strLengthOffset, leftFlankSeedOffset, rightFlankSeedOffset);
        }

        /// <summary>
        /// Every string argument is dereferenced, so a null one throws NullReferenceException and
        /// leaves the remaining fields unset. Each sequence is upper-cased before its reverse form
        /// is derived.
        /// </summary>
        private void InitValues(string locusID, string read1PrimerSequence, string read2PrimerSequence, bool reverseStrand, string leftFlankSequence, string rightFlankSequence, uint strRepeatUnitLength, string strLeftRepeatUnitsString, string strRightRepeatUnitsString, string strStartSequence, string strEndSequence, int strLengthOffset, uint leftFlankSeedOffset, uint rightFlankSeedOffset)
        {
            AmpliconID = locusID;
            Read1PrimerSequence = read1PrimerSequence.ToUpperInvariant();
            Read2PrimerSequence = read2PrimerSequence.ToUpperInvariant();
            ReverseStrand = reverseStrand;
            LeftFlankSequence = leftFlankSequence.ToUpperInvariant();
            RightFlankSequence = rightFlankSequence.ToUpperInvariant();
            LeftFlankReverseSequence = SequenceUtilities.GetReverseComplement(LeftFlankSequence).ToUpperInvariant();
            RightFlankReverseSequence = SequenceUtilities.GetReverseComplement(RightFlankSequence).ToUpperInvariant();

            LeftFlankSeedOffset = leftFlankSeedOffset;
            RightFlankSeedOffset = rightFlankSeedOffset;

            STRStartSequence = strStartSequence.ToUpperInvariant();
            STRStartReverseSequence = SequenceUtilities.GetReverseComplement(STRStartSequence).ToUpperInvariant();
            STREndSequence = strEndSequence.ToUpperInvariant();
            STREndReverseSequence = SequenceUtilities.GetReverseComplement(STREndSequence).ToUpperInvariant();

            STRRepeatUnitLength = strRepeatUnitLength;
            STRLengthOffset = strLengthOffset;

            // The string is upper-cased before it is parsed, so the stored units have the same
            // case as the stored sequences.
            STRLeftRepeatUnitsString = strLeftRepeatUnitsString.ToUpperInvariant();
            STRLeftRepeatUnits = ParseRepeatUnitsString(STRLeftRepeatUnitsString);
            STRRightRepeatUnitsString = strRightRepeatUnitsString.ToUpperInvariant();
            STRRightRepeatUnits = ParseRepeatUnitsString(STRRightRepeatUnitsString);
        }

        
        /// <summary>
        /// Use this instead of the property setter, which would not refresh
        /// STRStartReverseSequence.
        /// </summary>
        public void SetSTRStartSequence(string strStartSeq)
        {
            STRStartSequence = strStartSeq.ToUpperInvariant();
            STRStartReverseSequence = SequenceUtilities.GetReverseComplement(STRStartSequence).ToUpperInvariant();
        }

        public void SetSTREndSequence(string strEndSeq)
        {
            STREndSequence = strEndSeq.ToUpperInvariant();
            STREndReverseSequence = SequenceUtilities.GetReverseComplement(STREndSequence).ToUpperInvariant();
        }

        /// <summary>
        /// Collects each word inside square brackets, in order and keeping duplicates. It skips
        /// text outside brackets, empty brackets, and brackets that hold non-word characters. For
        /// example, "[TCTA] [TCTG] x [] [TC-A]" gives { "TCTA", "TCTG" }, and a string with no
        /// brackets gives an empty array.
        /// </summary>
        public static string[] ParseRepeatUnitsString(string repeatUnitsString)
        {
            List<string> repeatUnits = new List<string>();

            // this parses the type string for all repeat units: [repeatUnit] [altRepeatUnitTypeA] ... [altRepeatUnitTypeX]
            for (Match matchRepeatUnit = Regex.Match(repeatUnitsString, @"\[(\w+)\]"); matchRepeatUnit.Success; matchRepeatUnit = matchRepeatUnit.NextMatch())
            {
                repeatUnits.Add(matchRepeatUnit.Groups[1].ToString());
            }
            return repeatUnits.ToArray();
        }

        /// <summary>
        /// Marked obsolete as an error, so any call to it fails to compile; it only forwards to
        /// ConvertSequenceLengthToAllele.
        /// </summary>
        [System.Obsolete("Use ConvertSequenceLengthToAllele", true)]
        public string convertSequenceLengthToAllele(int length)
        {
            return ConvertSequenceLengthToAllele(length);
        }

        /// <summary>
        /// Returns the whole repeat count, followed by a dot and the leftover base count when the
        /// offset length is not a multiple of STRRepeatUnitLength. With a unit length of 4 and an
        /// offset of 2, a length of 45 becomes 47, which is 11 repeats with 3 left over, so the
        /// result is "11.3". A length of 42 becomes 44 and gives "11".
        /// </summary>
        public string ConvertSequenceLengthToAllele(int length)
        {
            length += STRLengthOffset;

            // Math.Floor keeps the leftover between 0 and the unit length minus 1, even when the
            // sum is negative. For example, -3 with a unit of 4 floors to -1 and leaves 1, giving
            // "-1.1".
            int repeatNum = (int)Math.Floor((float)length / (float)STRRepeatUnitLength);
            int fractionalPart = length - repeatNum * (int)STRRepeatUnitLength;

            if (fractionalPart != 0)
            {
                return string.Format("{0}.{1}", repeatNum, fractionalPart);
            }
            else
            {
                return repeatNum.ToString();
            }
        }

    }
}
