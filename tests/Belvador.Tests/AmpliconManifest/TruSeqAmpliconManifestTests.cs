/*
 * Loads one amplicon manifest text and checks its probes, targets, merged intervals, a write and
 * reload that yields the same result, pseudogenome output with offsets and position map, optional
 * clip columns and load errors. The text is built section by section so cases can splice sections
 * or rows. Describe flattens a manifest into one string so a whole load compares in one assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Belvador.Manifests.AmpliconManifest;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class TruSeqAmpliconManifestTests
    {
        /// <summary>
        /// Makes a temp folder for one test and deletes it afterwards.
        /// </summary>
        internal class TempFolder : IDisposable
        {
            /// <summary>
            /// A GUID in "N" format gives each instance its own folder, so tests running in
            /// parallel never share files.
            /// </summary>
            public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "amp_" + Guid.NewGuid().ToString("N"));

            public TempFolder()
            {
                Directory.CreateDirectory(Path);
            }

            /// <summary>
            /// Overwrites any file of that name and returns the full path the loaders take.
            /// </summary>
            public string Write(string name, string text)
            {
                var path = System.IO.Path.Combine(Path, name);
                File.WriteAllText(path, text);
                return path;
            }

            public void Dispose()
            {
                // The recursive delete removes every file written along with the folder.
                Directory.Delete(Path, true);
            }
        }

        // P1: ULSO AAAAC, DLSO GGGTC (Read1Tag GACCC); P2: ULSO CCATG, DLSO TTGCA (Read1Tag TGCAA).
        // Amplicon = ProbeB.Read1Tag + Sequence + rc(ProbeA ULSO).
        internal const string Header = "[Header]\nManifest\tTestPanel\nBuildID\thg19\n\n";
        internal const string Probes = "[Probes]\nTarget ID\tULSO Sequence\tDLSO Sequence\nP1\tAAAAC\tGGGTC\nP2\tCCATG\tTTGCA\n\n";
        /// <summary>
        /// Kept apart from the rows so cases can extend the header or append their own rows.
        /// </summary>
        internal const string TargetColumns =
            "[Targets]\nTargetA\tTargetB\tTarget Number\tChromosome\tStart Position\tEnd Position\tProbe Strand\tSequence\tTarget Alignment\n";
        /// <summary>
        /// The first row's lowercase sequence loads upper case. The third row's 40 bases plus 5
        /// probe bases at each end make 50, while 30M2D20M spans 30 + 2 + 20 = 52 reference bases,
        /// matching 1001-1052.
        /// </summary>
        internal const string Targets = TargetColumns +
            "P1\tP1\t1\tchr1\t101\t120\t+\tacgtacgtac\t\n" +
            "P1\tP2\t1\tchr1\t111\t130\t-\tTTTTTGGGGG\t\n" +
            "P2\tP2\t2\tchr2\t1001\t1052\t+\tACGTACGTACGTACGTACGTACGTACGTACGTACGTACGT\t30M2D20M\n\n";
        /// <summary>
        /// 120-140 and 100-125 overlap and load as one interval 100-140, sorted ahead of 200-210.
        /// </summary>
        internal const string Intervals = "[Intervals]\nChromosome\tTarget Start\tTarget Stop\nchr1\t120\t140\nchr1\t100\t125\nchr1\t200\t210\nchr2\t1000\t1060\n";
        internal const string Manifest = Header + Probes + Targets + Intervals;

        internal static readonly string T1 = "GACCCACGTACGTACGTTTT";
        /// <summary>
        /// TGCAA is P2's Read1Tag; probe A is P1, so it ends in GTTTT, the reverse complement of
        /// AAAAC.
        /// </summary>
        internal static readonly string T2 = "TGCAATTTTTGGGGGGTTTT";
        internal static readonly string T3 = "TGCAA" + string.Concat(Enumerable.Repeat("ACGT", 10)) + "CATGG";

        /// <summary>
        /// Probes, then targets, then intervals per chromosome; any field that changes on reload
        /// changes the string.
        /// </summary>
        private static string Describe(AmpliconManifest manifest)
        {
            var text = new StringBuilder();
            foreach (var p in manifest.Probes) text.Append($"{p.LocusID}:{p.Read2Tag}:{p.Read1Tag}:{string.Join(",", p.Targets.Select(t => t.Name))};");
            foreach (var t in manifest.Targets)
                text.Append($"{t.Name}:{t.Index}:{t.ProbeA.LocusID}{t.ProbeB.LocusID}:{t.Chromosome}:{t.StartPosition}-{t.EndPosition}:{t.ReverseStrand}:" +
                    $"{t.FullAmpliconSequence}:{t.ReferenceAlignment}:{t.BuildID};");
            foreach (var c in manifest.Intervals) text.Append($"{c.Key}={string.Join(",", c.Value.Select(i => $"{i.OneBasedStart}-{i.OneBasedEnd}"))};");
            return text.ToString();
        }

        [Fact]
        public void LoadWriteAndReload()
        {
            using (var temp = new TempFolder())
            {
                var path = temp.Write("panel.txt", Manifest);
                var manifest = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(path);
                // Read2Tag is the ULSO as given and Read1Tag the reverse complement of the DLSO;
                // every target takes BuildID hg19 from the header.
                var expected = "P1:AAAAC:GACCC:P1.1,P1.P2.1;P2:CCATG:TGCAA:P1.P2.1,P2.2;" +
                    $"P1.1:1:P1P1:chr1:101-120:False:{T1}::hg19;P1.P2.1:1:P1P2:chr1:111-130:True:{T2}::hg19;" +
                    $"P2.2:2:P2P2:chr2:1001-1052:False:{T3}:30M2D20M:hg19;" +
                    "chr1=100-140,200-210;chr2=1000-1060;";
                Assert.Equal("panel.txt", manifest.Name);
                Assert.Equal("TestPanel", manifest.HeaderSection.Manifest);
                Assert.Equal(expected, Describe(manifest));
                Assert.Same(manifest, manifest.Targets[0].Manifest);
                Assert.Equal("ACGTACGTAC", manifest.Targets[0].Sequence);

                var viaFile = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(new FileLocation(path));
                Assert.Equal(expected, Describe(viaFile));

                var written = Path.Combine(temp.Path, "written.txt");
                using (var writer = new StreamWriter(written))
                    TruSeqAmpliconManifestHelper.WriteAmpliconManifest(manifest, writer, new Dictionary<string, string> { { "Note", "x" } });
                using (var stream = File.OpenRead(written))
                {
                    var reloaded = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest("again.txt", stream);
                    Assert.Equal(expected, Describe(reloaded));
                    Assert.Equal("hg19", reloaded.HeaderSection.BuildID);
                }
                Assert.Contains("Note\tx", File.ReadAllText(written));

                // "buildid" equals the existing BuildID key once case is ignored, so this write
                // throws.
                using (var writer = new StreamWriter(new MemoryStream()))
                    Assert.Throws<RalnedexException>(() => TruSeqAmpliconManifestHelper.WriteAmpliconManifest(manifest, writer,
                        new Dictionary<string, string> { { "buildid", "hg38" } }));
            }
        }

        [Fact]
        public void GeneratePseudogenome()
        {
            using (var temp = new TempFolder())
            {
                var manifest = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(temp.Write("panel.txt", Manifest));
                // The last argument is the number of N bases put before, between and after blocks.
                TruSeqAmpliconManifestHelper.GeneratePseudogenome(manifest, temp.Path, 3);

                // chr1 targets overlap (101-120 and the reverse-strand 111-130) and merge into one
                // block; the chr2 target has an alignment and stays alone.
                var expected = "NNN" + T1 + SequenceUtilities.GetReverseComplement(T2).Substring(10) + "NNN" + T3 + "NNN";
                var lines = File.ReadAllLines(Path.Combine(temp.Path, "panel.txt.fa"));
                Assert.Equal(">panel", lines[0]);
                // Sequence lines may wrap, so they are joined; the first 10 bases of rc(T2) cover
                // 111-120, already in T1, so only 10 are added, for 3+20+10+3+50+3 = 89.
                Assert.Equal(expected, string.Concat(lines.Skip(1)));
                Assert.Equal(expected.Length, manifest.PseudogenomeLength);
                // P1.P2.1 starts 10 after P1.1 (111 vs 101), giving 3 + 10 = 13; T3 starts at 3 +
                // 30 + 3 = 36.
                Assert.Equal(new[] { 3, 13, 36 }, manifest.Targets.Select(t => t.ConcatenatedOffset));

                // Start to End, both inclusive, per target; a later target overwrites shared positions.
                Assert.Equal(20 + 10 + 52, manifest.PositionMapping.Count);
                Assert.Equal(3, manifest.PositionMapping["chr1:101"]);
                Assert.Equal(22, manifest.PositionMapping["chr1:120"]);
                // 13 + (130 - 111) = 32.
                Assert.Equal(32, manifest.PositionMapping["chr1:130"]);
                // 36 + (1052 - 1001) = 87, past T3's last base at 85, because positions follow the
                // reference span rather than amplicon bases.
                Assert.Equal(87, manifest.PositionMapping["chr2:1052"]);
                Assert.False(manifest.PositionMapping.ContainsKey("chr1:131"));
            }
        }

        [Fact]
        public void LoadReadsClipColumnsThatARowMayLeaveEmpty()
        {
            // TrimEnd removes the header's newline so three clip columns can be appended.
            var text = Header + Probes + TargetColumns.TrimEnd('\n') + "\tClip Read Direction\tClip Upstream\tClip Downstream\n" +
                "P1\tP1\t1\tchr1\t101\t120\t+\tACGTACGTAC\t\tR1\t2\t3\n" +
                "P2\tP2\t2\tchr2\t1001\t1052\t+\tACGTACGTACGTACGTACGTACGTACGTACGTACGTACGT\t30M2D20M\t\t\t\n";
            var manifest = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest("clip.txt", new MemoryStream(Encoding.UTF8.GetBytes(text)));
            Assert.Equal(("R1", 2, 3), (manifest.Targets[0].SoftClipReadDirection, manifest.Targets[0].SoftClipUpstream, manifest.Targets[0].SoftClipDownstream));
            // Blank clip cells give a null direction instead of an error.
            Assert.Null(manifest.Targets[1].SoftClipReadDirection);
        }

        /// <summary>
        /// In turn: a second [Probes] section; 101-121 covers 21 bases for a 20-base amplicon;
        /// "minus" is no accepted strand; 1001-1051 spans 51 while 30M2D20M covers 52; hg38
        /// conflicts with the header's hg19; a blank line ends [Targets] before any row.
        /// </summary>
        [Theory]
        [InlineData(Header + Probes + Probes + Targets, "Duplicate section")]
        [InlineData(Header + Probes + TargetColumns + "P1\tP9\t1\tchr1\t101\t120\t+\tACGTACGTAC\n", "Probe ID P9 present in [Targets] block but not listed in [Probes]")]
        [InlineData(Header + Probes + TargetColumns + "P1\tP1\t1\tchr1\t101\t121\t+\tACGTACGTAC\n", "Amplicon length 20, chromosome interval length 21")]
        [InlineData(Header + Probes + TargetColumns + "P1\tP1\t1\tchr1\t101\t120\tminus\tACGTACGTAC\n", "Please check direction 'minus'")]
        [InlineData(Header + Probes + TargetColumns + "P2\tP2\t2\tchr2\t1001\t1051\t+\tACGTACGTACGTACGTACGTACGTACGTACGTACGTACGT\t30M2D20M\n", "Expected reference span: 51")]
        [InlineData(Header + Probes + "[Targets]\nTargetA\tTargetB\tTarget Number\tBuild ID\tChromosome\tStart Position\tEnd Position\tProbe Strand\tSequence\n" +
            "P1\tP1\t1\thg38\tchr1\t101\t120\t+\tACGTACGTAC\n", "Reference build for target \"P1.1\" does not match")]
        [InlineData(Header + Probes + TargetColumns + "\n" + Intervals, "[Targets] section is missing or empty")]
        public void LoadErrors(string text, string message)
        {
            var error = Assert.Throws<RalnedexException>(() =>
                TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest("bad.txt", new MemoryStream(Encoding.UTF8.GetBytes(text))));
            Assert.Contains(message, error.Message);
        }
    }
}
