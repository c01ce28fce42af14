/*
 * Tests loading and validation of ForenSeq manifests and STR allele naming. Load writes the text
 * to a temporary file with CRLF line endings, parses it and deletes it. GoodManifest has a header,
 * a forward and a reverse-strand STR row for one locus, one SNP target and two SNPs. The
 * validation and error tests derive broken manifests from it with Replace, each edit breaking one
 * rule, and match the error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Belvador.Manifests.ForenSeqManifest;
using Xunit;

namespace Belvador.Tests
{
    public class ForenSeqInfoTests
    {
        // STR columns are given out of the canonical order, to check the header mapping.
        private const string STRSection =
            "[STRTargets]\n" +
            "LocusID\tReverse Strand\tRead1 Primer Sequence\tRead2 Primer Sequence\tLeft Flank Sequence\tRight Flank Sequence\t" +
            "Repeat Unit Length\tLength Offset\tLeft Repeat Units\tRight Repeat Units\tSTR Start Sequence\tSTR End Sequence\t" +
            "Left Flank Seed Offset\tRight Flank Seed Offset\tLocus Copy Number Female\tLocus Copy Number Male\t" +
            "Interpretation Threshold\tAnalytical Threshold\tUnaligned Threshold\tStutter Threshold\tExpected Genotype\tGenotype Threshold\n" +
            // Forward: Read1 starts the left flank, Read2 starts the reverse of the right flank.
            "D1\tFalse\tACGTTGCA\tCGAATTCC\tACGTTGCAAGGT\tCCATGGAATTCG\t4\t2\t[tcta] [tcca]\t[TCTA]\ttcta\tTCCA\t" +
            "2\t3\t2\t1\t0.05\t0.02\t0.3\t0.25\t12,13\t0.7\n" +
            // Reverse strand: the primers swap roles.
            "D1\tTrue\tCGAATTCC\tacgttgca\tACGTTGCAAGGT\tCCATGGAATTCG\t4\t2\t[tcta] [tcca]\t[TCTA]\ttcta\tTCCA\t" +
            "2\t3\t2\t1\t0.05\t0.02\t0.3\t0.25\t12,13\t0.7\n";

        // Target 1000..1022 = GATTACA (Read1) + 10 bases + TGGCAA (reverse of Read2 TTGCCA):
        // SNPs may lie in 1007..1016.
        private const string GoodManifest =
            "[Header]\nVersion\t1.2\nWorkflowType\tDatabank\n\n" + STRSection +
            "[SNPTargets]\nAmpliconID\tRead1 Primer Sequence\tRead2 Primer Sequence\tStrand\tChromosome\tTarget Start\tTarget End\tTarget Sequence\n" +
            "amp1\tGATTACA\tTTGCCA\t+\tchr1\t1000\t1022\tGATTACACCGTACGTACTGGCAA\n" +
            "[SNPs]\nSNP ID\tAmpliconID\tSNP Locus Type\tChromosome\tSNP Position\tSNP Type\tStrand\tReference Allele\tAlternate Allele\t" +
            "Locus Copy Number Female\tLocus Copy Number Male\tInterpretation Threshold\tAnalytical Threshold\tUnaligned Threshold\n" +
            "rs1\tamp1\tIdentity\tchr1\t1008\tSingle\t+\ta\tg\t2\t2\t0.1\t0.05\t0.2\n" +
            "rs2\tamp1\tAncestry\tchr1\t1015\tDeletion\t-\tC\t-\t2\t2\n";

        /// <summary>Writes the text to a temp file, loads it and deletes the file.</summary>
        private static ForenSeqInfo Load(string text)
        {
            // A GUID in the name keeps separate calls from writing to the same file.
            var path = Path.Combine(Path.GetTempPath(), "forenseq_" + Guid.NewGuid().ToString("N") + ".txt");
            // The manifest is written with CRLF endings, so the parser must accept Windows line
            // breaks.
            File.WriteAllText(path, text.Replace("\n", "\r\n"));
            try
            {
                // The constructor has finished with the file before finally deletes it.
                return new ForenSeqInfo(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Load_ReadsHeaderTargetsAndSNPs()
        {
            var info = Load(GoodManifest);
            Assert.Equal("1.2", info.Version);
            // WorkflowType "Databank" loads as the Databanking type.
            Assert.Equal(ForenSeqInfo.ForenSeqInfoType.Databanking, info.Type);

            Assert.Equal(2, info.STRTargets.Count);
            var str = info.STRTargets[0];
            Assert.False(str.ReverseStrand);
            Assert.True(info.STRTargets[1].ReverseStrand);
            // The primer was given in lower case and reads back in upper case.
            Assert.Equal("ACGTTGCA", info.STRTargets[1].Read2PrimerSequence);
            // "[tcta] [tcca]" splits into bracketed units, stored in upper case.
            Assert.Equal(new[] { "TCTA", "TCCA" }, str.STRLeftRepeatUnits);
            Assert.Equal(new[] { "TCTA" }, str.STRRightRepeatUnits);
            Assert.Equal(4u, str.STRRepeatUnitLength);
            Assert.Equal(2, str.STRLengthOffset);
            Assert.Equal(2u, str.LeftFlankSeedOffset);
            Assert.Equal(3u, str.RightFlankSeedOffset);
            // The reverse sequences are reverse complements. "ACGTTGCAAGGT" reversed is
            // "TGGAACGTTGCA", and complemented gives "ACCTTGCAACGT".
            Assert.Equal("ACCTTGCAACGT", str.LeftFlankReverseSequence);
            Assert.Equal("CGAATTCCATGG", str.RightFlankReverseSequence);
            // tcta reversed is atct, complemented taga, stored as TAGA.
            Assert.Equal("TAGA", str.STRStartReverseSequence);
            Assert.Equal("TGGA", str.STREndReverseSequence);

            // Both STR rows share locus D1, yet there is only one tertiary entry.
            var tertiarySTR = Assert.Single(info.STRTertiaryInfo).Value;
            Assert.Equal((2u, 1u), (tertiarySTR.CopyNumberFemale, tertiarySTR.CopyNumberMale));
            Assert.Equal((0.05, 0.02, 0.3, 0.25, 0.7),
                (tertiarySTR.InterpretationThreshold, tertiarySTR.AnalyticalThreshold, tertiarySTR.UnalignedThreshold, tertiarySTR.StutterThreshold, tertiarySTR.GenotypeThreshold));
            Assert.Equal("12,13", tertiarySTR.ExpectedGenotype);

            var target = Assert.Single(info.SNPTargets);
            // Reverse complement of the target: GATTACACCGTACGTACTGGCAA reversed is
            // AACGGTCATGCATGCCACATTAG, and complemented gives TTGCCAGTACGTACGGTGTAATC.
            Assert.Equal("TTGCCAGTACGTACGGTGTAATC", target.FullTargetReverseSequence);
            Assert.Equal(2, info.SNPs.Count);
            var rs1 = info.SNPs["rs1"];
            // Lower-case alleles a and g are stored as 'A' and 'G'. Strand "+" gives
            // UseReverseStrand false and "-" gives true.
            Assert.Equal(('A', 'G', SNPInfo.SNPType.Single, false), (rs1.ReferenceAllele, rs1.AlternateAllele, rs1.SnpType, rs1.UseReverseStrand));
            var rs2 = info.SNPs["rs2"];
            Assert.Equal(('C', '-', SNPInfo.SNPType.Deletion, true), (rs2.ReferenceAllele, rs2.AlternateAllele, rs2.SnpType, rs2.UseReverseStrand));
            Assert.Equal((0.1, 0.05, 0.2), (info.SNPTertiaryInfo["rs1"].InterpretationThreshold, info.SNPTertiaryInfo["rs1"].AnalyticalThreshold, info.SNPTertiaryInfo["rs1"].UnalignedThreshold));
            // Threshold columns left off a short row keep the defaults.
            var rs2Tertiary = info.SNPTertiaryInfo["rs2"];
            Assert.Equal((TertiarySNPInfo.SNPLocusType.Ancestry, 0.045, 0.015, 0.1),
                (rs2Tertiary.LocusType, rs2Tertiary.InterpretationThreshold, rs2Tertiary.AnalyticalThreshold, rs2Tertiary.UnalignedThreshold));
        }

        [Fact]
        public void Load_ReadsDecimalThresholdsWithADecimalCommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a decimal comma, so 0.02 read here shows threshold parsing does not
            // follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(0.05, Load(GoodManifest).SNPTertiaryInfo["rs1"].AnalyticalThreshold);
            }
            finally
            {
                // Restores the culture so later code on this thread sees the original.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Validate_AcceptsGoodManifestAndReportsEachBrokenRule()
        {
            var errors = new List<string>();
            // requiredGenotypes: true also demands an Expected Genotype column for each STR.
            Assert.True(Load(GoodManifest).Validate(errors.Add, requiredGenotypes: true));
            Assert.Empty(errors);

            // 1003 falls inside the Read1 primer's span 1000..1006, outside the allowed
            // 1007..1016.
            var bad = GoodManifest
                .Replace("D1\tFalse\tACGTTGCA", "D1\tFalse\tACGTAAAA")   // Read1 primer off its flank
                .Replace("\t1008\t", "\t1003\t")                          // inside the Read1 primer
                .Replace("Deletion\t-\tC\t-", "Deletion\t-\tC\tT")        // a deletion needs '-'
                .Replace("Expected Genotype\t", "Genotype Expected\t");   // no expected genotype column
            var info = Load(bad);
            Assert.False(info.Validate(errors.Add));
            // The missing genotype column counts only when genotypes are required: 3 errors
            // without that option, 4 with it.
            Assert.Equal(3, errors.Count);
            errors.Clear();
            Assert.False(info.Validate(errors.Add, requiredGenotypes: true));
            Assert.Equal(4, errors.Count);
            Assert.Contains(errors, e => e.Contains("Read1 primer sequence does not match corresponding flank"));
            Assert.Contains(errors, e => e.Contains("SNP rs1 is either outside the target"));
            Assert.Contains(errors, e => e.Contains("Invalid alleles for SNP rs2"));
            Assert.Contains(errors, e => e.Contains("Required genotypes for STR D1"));
        }

        [Fact]
        public void Load_ThrowsOnMalformedManifests()
        {
            // Appending STRSection again gives the manifest a second [STRTargets] section.
            Assert.Contains("duplicate section", Assert.ThrowsAny<Exception>(() => Load(GoodManifest + STRSection)).Message);
            Assert.Contains("Missing column header \"Repeat Unit Length\"",
                Assert.ThrowsAny<Exception>(() => Load(GoodManifest.Replace("Repeat Unit Length", "Repeat Length"))).Message);
            Assert.Contains("Unrecognized strand \"*\"",
                Assert.ThrowsAny<Exception>(() => Load(GoodManifest.Replace("TTGCCA\t+", "TTGCCA\t*"))).Message);
            // rs1 points at an amplicon that the SNP targets do not define.
            Assert.Contains("invalid ampliconID 'amp9'",
                Assert.ThrowsAny<Exception>(() => Load(GoodManifest.Replace("rs1\tamp1", "rs1\tamp9"))).Message);
        }

        [Fact]
        public void ConvertSequenceLengthToAllele_WholeAndPartialRepeat()
        {
            // Unit 4, length offset 2.
            var str = Load(GoodManifest).STRTargets[0];
            // Both results fit the rule "length plus offset, divided by the unit". 46+2=48 is 12
            // whole units of 4. 48+2=50 is 12 units and 2 bases, written 12.2.
            Assert.Equal("12", str.ConvertSequenceLengthToAllele(46));
            Assert.Equal("12.2", str.ConvertSequenceLengthToAllele(48));
        }
    }
}
