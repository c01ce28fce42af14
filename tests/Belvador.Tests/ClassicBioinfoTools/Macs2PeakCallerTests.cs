/*
 * Tests the MACS2 peak caller in narrow mode with summits and in broad mode, using one synthetic
 * paired-end BAM. PeakBam stacks 40 fragments at each of three centres over a sparse background,
 * so three peaks are expected. PeakCaller builds a caller whose broad and summit settings are
 * always opposite. Each test checks which outputs exist or are null, and how many peaks each
 * holds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belvador.ClassicBioinfoTools.Macs2;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Settings;
using Xunit;

namespace Belvador.Tests
{
    public class Macs2PeakCallerTests : ToolTest
    {
        /// <summary>
        /// A paired-end BAM on a 20 kb contig: 40 distinct fragments at each of 3000, 9000 and 15000, and a thin background.
        /// </summary>
        private Bam PeakBam()
        {
            string sequence = new string('C', 20000);
            var records = new List<string>();
            // For each centre, read 1 starts from centre-100 to centre+17 in steps of 3, and read
            // 2 cycles through centre+60 to centre+120. For example, centre 3000 with i=8 gives
            // 2924 and 3070 (8 % 7 = 1).
            foreach (int centre in new[] { 3000, 9000, 15000 })
                for (int i = 0; i < 40; i++)
                    records.AddRange(ReadPair($"p{centre}_{i}", "chr1", sequence, centre - 100 + i * 3, centre + 60 + i % 7 * 10));
            // Background pairs start at 1, 601, and so on up to 17401, with mates 150 bases on.
            for (int i = 0; i < 30; i++)
                records.AddRange(ReadPair($"b{i}", "chr1", sequence, 1 + i * 600, 151 + i * 600));
            return WriteBam("chip", new[] { ("chr1", 20000) }, records);
        }

        private Macs2PeakCaller PeakCaller(bool broad)
        {
            // "all": with so few fragments MACS2's "auto" would keep a single one.
            var settings = new ProgrammaticSettingsBuilder()
                .WithSetting(Macs2Factory.CallPeakSettings.KeepDup, "all")
                .WithSetting(Macs2Factory.CallPeakSettings.Broad, broad)
                .WithSetting(Macs2Factory.CallPeakSettings.CallSummits, !broad)
                .ToSettings();
            return new Macs2Factory(Logger, settings, WorkDoer, Commands).GetMac2PeakCaller();
        }

        [Fact]
        public void CallsNarrowPeaksWithSummitsOnPairedEndBamAndGivesVersion()
        {
            var bam = PeakBam();
            Assert.True(bam.IsPairedEnd);
            var caller = PeakCaller(broad: false);

            // One sample in gives one output, which Single enforces.
            var output = caller.Run(Samples(bam), Folder("narrow")).Values.Single();

            Assert.Equal(File("narrow/s1/s1_peaks.xls").FullName, output.PeaksXls.FullName);
            Assert.True(output.PeaksXls.Exists && output.PeaksNarrowPeak.Exists && output.SummitsBed.Exists);
            Assert.Null(output.PeaksBroadPeak);
            // "BAMPE" in the xls text shows the BAM was handled as paired-end.
            Assert.Contains("BAMPE", System.IO.File.ReadAllText(output.PeaksXls.FullName));
            var summits = System.IO.File.ReadAllLines(output.SummitsBed.FullName).Select(line => int.Parse(line.Split('\t')[1])).ToList();
            Assert.Equal(3, summits.Count);
            // Summits are read in file order and matched to the centres in ascending order; each
            // must lie within 150 bases of its centre.
            Assert.All(summits.Zip(new[] { 3000, 9000, 15000 }), p => Assert.InRange(p.First, p.Second - 150, p.Second + 150));
            Assert.Equal(3, System.IO.File.ReadAllLines(output.PeaksNarrowPeak.FullName).Length);

            var version = caller.GetVersions();
            Assert.Matches(@"^\d+\.\d+\.\d+", version["MACS2"]);
            // Assert.Same compares references, so the second call must return the same string
            // object instead of a fresh lookup.
            Assert.Same(version["MACS2"], caller.GetVersions()["MACS2"]); // looked up once
        }

        [Fact]
        public void BroadGivesBroadAndGappedPeaksInsteadOfNarrowPeaks()
        {
            var output = PeakCaller(broad: true).Run(Samples(PeakBam()), Folder("broad")).Values.Single();

            Assert.True(output.PeaksXls.Exists && output.PeaksBroadPeak.Exists && output.PeaksGappedPeak.Exists);
            Assert.Equal(3, System.IO.File.ReadAllLines(output.PeaksBroadPeak.FullName).Length);
            Assert.Null(output.PeaksNarrowPeak);
            Assert.Null(output.SummitsBed);
            // The narrowPeak file is absent on disk as well as null in the output.
            Assert.False(System.IO.File.Exists(Path.Combine(Dir, "broad", "s1", "s1_peaks.narrowPeak")));
        }
    }
}
