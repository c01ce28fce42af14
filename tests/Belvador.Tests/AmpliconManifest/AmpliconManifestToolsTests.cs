/*
 * Checks the tools that sit beside the TruSeq amplicon loader: targeted RNA manifests and their
 * load errors, reverse-complemented manifest output, target BED files, and the overlap,
 * target-to-probe and alignment helpers. File-based tests borrow TempFolder and the Manifest text
 * from TruSeqAmpliconManifestTests, so changing that text changes the expected numbers here.
 * Stream-based tests never touch the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belvador.Manifests.AmpliconManifest;
using Belvador.SequencingFiles;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class AmpliconManifestToolsTests
    {
        /// <summary>
        /// Two probes and a [Targets] header with no rows, so each test appends its own rows; R2's
        /// "NA"/"na" exon values reappear verbatim in its amplicon ID.
        /// </summary>
        private const string RnaProbes =
            "[Header]\nManifest\tRna\n\n[Probes]\nGene Name\tTranscript ID\tAssay ID\tLeft Exon\tRight Exon\tULSO Sequence\tDLSO Sequence\n" +
            "GENE1\tNM_1\tR1\t2\t3\tAAAAC\tGGGTC\nGENE2\tNM_2\tR2\tNA\tna\tccatg\tttgca\n\n" +
            "[Targets]\nTarget A\tTarget B\tTarget Sequence\tTarget Number\tTarget Alignment\tChromosome\tStart Position\tEnd Position\tProbe Strand\n";

        [Fact]
        public void LoadTargetedRnaManifest()
        {
            using (var temp = new TruSeqAmpliconManifestTests.TempFolder())
            {
                // Amplicon = Read1Tag of B (rc of its DLSO) + insert + rc of A's ULSO.
                var path = temp.Write("rna.txt", RnaProbes +
                    "R1\tR2\tTGCAAACGTACGTACGTTTT\t\t\t\t\t\t\n" +
                    "R2\t\tTGCAAGGGGGTTTTTCATGG\t2\t20M\tchr3\t500\t519\t-\n");
                // For the first row, R2's DLSO ttgca gives Read1Tag TGCAA and R1's ULSO AAAAC
                // gives GTTTT, so TGCAA + ACGTACGTAC + GTTTT must equal the 20-base Target
                // Sequence.
                var manifest = TargetedRnaManifestHelper.LoadTruSeqTargetedRnaManifest(path);

                Assert.Equal("rna.txt", manifest.Name);
                Assert.Equal(new[] { "R1", "R2" }, manifest.Probes.Select(p => p.LocusID));
                Assert.Equal("TGCAA", manifest.Probes[1].Read1Tag);
                // A probe lists every target that uses it: R2 is probe B of the first row and both
                // probes of the second.
                Assert.Equal(new[] { "R1.R2", "R2.2" }, manifest.Probes[1].Targets.Select(t => t.Name));

                var first = manifest.Targets[0];
                // With no Target Number and two different probes the row is named R1.R2 with Index
                // 1; with no Chromosome the amplicon ID is used as chromosome and the span runs
                // from 1 to the sequence length 20.
                Assert.Equal("R1.R2|R1.R2|GENE1|1|GENE1.NM_1.2.3.R1.R2|1-20|False|",
                    $"{first.Name}|{first.AssayID}|{first.GeneName}|{first.Index}|{first.Chromosome}|{first.StartPosition}-{first.EndPosition}|{first.ReverseStrand}|{first.ReferenceAlignment}");
                Assert.Equal("GENE1.NM_1.2.3.R1.R2", first.AmpliconID);
                Assert.Same(manifest.Probes[1], first.ProbeB);

                var second = manifest.Targets[1];
                // Target Number 2 gives the name R2.2, and Probe Strand "-" sets ReverseStrand.
                Assert.Equal("R2.2|1|chr3|500-519|True|20M|GENE2.NM_2.NA.na.R2.2",
                    $"{second.Name}|{second.Index}|{second.Chromosome}|{second.StartPosition}-{second.EndPosition}|{second.ReverseStrand}|{second.ReferenceAlignment}|{second.AmpliconID}");
                // A blank Target B makes probe A serve as both probes, so both properties hold the
                // same object.
                Assert.Same(second.ProbeA, second.ProbeB);
                // Without an [Intervals] section the collection is empty rather than an error.
                Assert.Empty(manifest.Intervals);
            }
        }

        /// <summary>
        /// Case two ends in GTTTA where the reverse complement of R1's ULSO AAAAC is GTTTT; the
        /// empty row leaves [Targets] with only its header.
        /// </summary>
        [Theory]
        [InlineData("R2\t\tTGCAAGGGGGTTTTTCATGG\t2\t20M\tchr3\t500\t519\tx\n", "invalid value for Probe Strand")]
        [InlineData("R1\tR2\tTGCAAACGTACGTACGTTTA\t\t\t\t\t\t\n", "inconsistent with ULSO")]
        [InlineData("R3\t\tTGCAAGGGGGTTTTTCATGG\t\t\t\t\t\t\n", "Assay ID R3 present in [Targets] block but not listed in [Probes]")]
        [InlineData("", "[Targets] section is missing or empty")]
        public void TargetedRnaErrors(string targetRow, string message)
        {
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(RnaProbes + targetRow)))
            {
                var error = Assert.Throws<RalnedexException>(() => TargetedRnaManifestHelper.LoadTruSeqTargetedRnaManifest("bad.txt", stream));
                Assert.Contains(message, error.Message);
            }
        }

        [Fact]
        public void WriteReverseComplement()
        {
            using (var temp = new TruSeqAmpliconManifestTests.TempFolder())
            {
                // The full [Probes] header, in the order the column lookup needs, and a blank line
                // after each section, as WriteAmpliconManifest writes.
                var input = temp.Write("fwd.txt",
                    "[Header]\nManifest\tRC\n\n[Probes]\n" +
                    "Target ID\tSpecies\tBuild ID\tSubmitted Sequence\tChromosome\tStart Position\tEnd Position\tStrand\tULSO Sequence\tDLSO Sequence\tProbe Strand\tGene ID\n" +
                    "P1\tHomo sapiens\thg19\tACGT\tchr1\t101\t120\t+\tAAAAC\tGGGTC\t+\tG1\n\n" +
                    "[Targets]\nTargetA\tTargetB\tTarget Number\tChromosome\tStart Position\tEnd Position\tProbe Strand\tSequence\n" +
                    "P1\tP1\t1\tchr1\t101\t120\t+\tACGTACGTAC\n\n");
                var output = Path.Combine(temp.Path, "rev.txt");
                // Probe rows swap ULSO and DLSO, reverse-complementing each, and flip both strand
                // columns; target rows flip Probe Strand and reverse-complement Sequence, while
                // positions and Submitted Sequence stay as they are.
                ManifestHelper.WriteReverseComplement(input, output);

                var lines = File.ReadAllLines(output);
                // GGGTC becomes GACCC in the ULSO column and AAAAC becomes GTTTT in the DLSO
                // column.
                Assert.Equal("P1\tHomo sapiens\thg19\tACGT\tchr1\t101\t120\t-\tGACCC\tGTTTT\t-\tG1", lines[5]);
                Assert.Equal("P1\tP1\t1\tchr1\t101\t120\t-\tGTACGTACGT", lines[9]);
                // The blank separator lines keep their places, so output and input share one line
                // layout.
                Assert.Equal(new[] { "", "", "" }, new[] { lines[6], lines[10], lines[2] });

                // The reversed manifest describes the reverse complement of the same amplicon.
                var reversed = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(output);
                // The reversed probe has ULSO GACCC and DLSO GTTTT, giving AAAAC + GTACGTACGT +
                // GGGTC, exactly the reverse complement of GACCC + ACGTACGTAC + GTTTT.
                Assert.Equal(SequenceUtilities.GetReverseComplement(TruSeqAmpliconManifestTests.T1), reversed.Targets[0].FullAmpliconSequence);
                Assert.True(reversed.Probes[0].SubmittedSequenceReverseStrand && reversed.Probes[0].ReverseStrand);

                // A [Probes] header without a Strand column still swaps the two sequence columns.
                ManifestHelper.WriteReverseComplement(temp.Write("nostrand.txt", "[Probes]\nTarget ID\tULSO Sequence\tDLSO Sequence\tProbe Strand\nP1\tAAAAC\tGGGTC\t+\n"), output);
                Assert.Equal("P1\tGACCC\tGTTTT\t-", File.ReadAllLines(output)[2]);
            }
        }

        [Fact]
        public void WriteTargetsBedFile()
        {
            using (var temp = new TruSeqAmpliconManifestTests.TempFolder())
            {
                var manifest = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(temp.Write("panel.txt", TruSeqAmpliconManifestTests.Manifest));
                var bed = new FileLocation(Path.Combine(temp.Path, "t.bed"));

                // The predicate drops the chr2 target and the last argument orders the rest, so
                // start 111 comes before 101; BED starts are zero-based, so 101 becomes 100 while
                // ends stay 120 and 130.
                manifest.WriteTargetsBedFile(bed, true, t => t.Chromosome == "chr2", ts => ts.OrderByDescending(t => t.StartPosition));
                Assert.Equal(new[] { "chr1\t110\t130\tP1.P2.1", "chr1\t100\t120\tP1.1" }, File.ReadAllLines(bed.FullName));

                // Without the probe region each end loses its probe; which probe depends on strand.
                manifest.WriteTargetsBedFile(bed, false);
                // All probes here are 5 bases, so each interval shrinks by 5 at both ends, e.g.
                // 100-120 becomes 105-115.
                Assert.Equal(new[] { "chr1\t105\t115\tP1.1", "chr1\t115\t125\tP1.P2.1", "chr2\t1005\t1047\tP2.2" }, File.ReadAllLines(bed.FullName));

                // The path overload keeps probe regions, drops nothing and keeps manifest order.
                manifest.WriteTargetsBedFile(bed.FullName);
                Assert.Equal(new[] { "chr1\t100\t120\tP1.1", "chr1\t110\t130\tP1.P2.1", "chr2\t1000\t1052\tP2.2" }, File.ReadAllLines(bed.FullName));

                // Targets without probes take the Sequence's place in the Full Amplicon Sequence.
                var probeless = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(temp.Write("noprobes.txt",
                    "[Targets]\nTargetA\tTargetB\tTarget Number\tChromosome\tStart Position\tEnd Position\tProbe Strand\tSequence\tTarget Alignment\tFull Amplicon Sequence\n" +
                    "X\tX\t1\tchr1\t101\t120\t+\tACGTACGTAC\t\tGACACGTACGTACGTTTTTT\n" +
                    "Y\tY\t1\tchr1\t101\t120\t-\tACGTACGTAC\t\tGACACGTACGTACGTTTTTT\n"));
                probeless.WriteTargetsBedFile(bed, false);
                // Sequence starts 3 bases into the 20-base Full Amplicon Sequence, leaving 7 after
                // it: X on "+" trims 3 then 7 (103-113), Y on "-" trims 7 then 3 (107-117).
                Assert.Equal(new[] { "chr1\t103\t113\tX.1", "chr1\t107\t117\tY.1" }, File.ReadAllLines(bed.FullName));
            }
        }

        [Fact]
        public void OverlapsMappingAndAlignment()
        {
            var overlaps = ManifestHelper.GetOverlaps(100, 200,
                new List<Interval> { new Interval(150, 300), new Interval(50, 99), new Interval(200, 250), new Interval(120, 130) });
            // Each interval is clipped to 100-200, both ends inclusive, in input order; 50-99 is
            // dropped while 200-250 still touches 200 and yields 200-200.
            Assert.Equal(new[] { "150-200", "200-200", "120-130" }, overlaps.Select(i => $"{i.OneBasedStart}-{i.OneBasedEnd}"));

            var manifest = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest("panel.txt",
                new MemoryStream(System.Text.Encoding.UTF8.GetBytes(TruSeqAmpliconManifestTests.Manifest)));
            var mapping = ManifestHelper.GetTargetNameToProbeMapping(manifest);
            // Each target maps to its probe A, so P1.P2.1 maps to P1.
            Assert.Equal(new[] { "P1.1=P1", "P1.P2.1=P1", "P2.2=P2" }, mapping.Select(kv => $"{kv.Key}={kv.Value.LocusID}"));

            // Adjacent operations of one kind merge: 5M5M becomes 10M.
            Assert.Equal("10M2D3M", ManifestAlignment.ParseTargetAlignment("5M5M2D3M").ToString());
            // Assert.Throws needs the exact type, so an insertion must raise a plain Exception,
            // not RalnedexException.
            var error = Assert.Throws<Exception>(() => ManifestAlignment.ParseTargetAlignment("10M2I10M"));
            Assert.Contains("operation 'I'", error.Message);
        }
    }
}
