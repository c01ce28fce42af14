/*
 * Tests the BWA index wrapper and both BWA alignment pipelines against a small generated
 * reference. The constructor writes a two-contig FASTA. WriteReads samples reads from those
 * contigs with a seeded random generator. AlignTwoSamples indexes the reference into its own
 * prefix, aligns two samples and checks each sorted BAM for its read count, distinct names,
 * read-group tags and coordinate order. The two pipeline tests differ only in the aligner setting
 * and the version keys they expect. The index test checks that indexing with no target prefix puts
 * the index files beside the FASTA.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Belvador.ClassicBioinfoTools.Alignment;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Settings;
using Belvador.Framework.WorkManagement;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class AlignmentTests : ToolTest
    {
        /// <summary>
        /// Keyed by contig name. The values are the sequences that reads are cut from, and the sort
        /// check uses a name's position among the keys as its contig rank.
        /// </summary>
        private readonly Dictionary<string, string> _contigs;
        private readonly IFileLocation _fasta;
        /// <summary>
        /// Raised before each WriteReads call, so every read set gets its own reproducible random
        /// stream and its own "set{n}" name prefix. Sets written in one test therefore never share
        /// read names.
        /// </summary>
        private int _seed;

        public AlignmentTests()
        {
            _contigs = WriteFasta("ref.fa", ("chr1", 3000), ("chr2", 2000));
            _fasta = File("ref.fa");
        }

        /// <summary>
        /// Writes n read pairs of 50 bases drawn from the contigs (fragments of 200-300 bases,
        /// read 2 on the reverse strand) to folder/r_1.fq and r_2.fq, with read names unique to
        /// the read set; single-end keeps only read 1.
        /// </summary>
        private Fastq WriteReads(string folder, int n, bool pairedEnd = true)
        {
            var dir = Folder(folder);
            IFileLocation r1 = dir.GetFileLocation("r_1.fq"), r2 = dir.GetFileLocation("r_2.fq");
            // The first call in a test uses seed 1, the next seed 2 and so on, so reruns produce
            // the same reads.
            var random = new Random(++_seed);
            StringBuilder read1 = new StringBuilder(), read2 = new StringBuilder();
            string quality = new string('I', 50);
            for (int i = 0; i < n; i++)
            {
                var contig = _contigs.Values.ElementAt(random.Next(_contigs.Count));
                // Random.Next excludes its upper bound, so fragments are 200 to 300 bases long.
                // The start is kept below Length - size so the fragment fits: for chr2 (2000) and
                // size 300, start is at most 1699 and the fragment ends at base 1999.
                int size = random.Next(200, 301), start = random.Next(contig.Length - size);
                // Takes the last 50 bases of the fragment, reverses them and complements each base
                // through the matching positions of "ACGT" and "TGCA". For example, "ACG" becomes
                // "CGT". A base outside ACGT gives IndexOf -1, and indexing with it throws.
                string mate = new string(contig.Substring(start + size - 50, 50).Reverse().Select(b => "TGCA"["ACGT".IndexOf(b)]).ToArray());
                // Both mates share the index i and differ only in the /1 and /2 suffix, so each
                // pair has one read name.
                read1.Append($"@set{_seed}.{i}/1\n{contig.Substring(start, 50)}\n+\n{quality}\n");
                read2.Append($"@set{_seed}.{i}/2\n{mate}\n+\n{quality}\n");
            }
            System.IO.File.WriteAllText(r1.FullName, read1.ToString());
            // In single-end mode the mate text is built but never written, and only r_1.fq is
            // used.
            if (!pairedEnd)
                return new Fastq(r1);
            System.IO.File.WriteAllText(r2.FullName, read2.ToString());
            return new Fastq(r1, r2);
        }

        /// <summary>
        /// Runs the pipeline with the given settings on s1 (two paired read sets, 30 + 20 pairs, with
        /// the same file names in two folders) and s2 (one single-end set of 25 reads), and checks
        /// each sorted BAM.
        /// </summary>
        private BwaAlignmentPipeline AlignTwoSamples(ISettings settings)
        {
            // Indexes into the "idx" prefix rather than beside the FASTA. The assert confirms the
            // returned prefix is that location.
            var prefix = BwaFactory.GetBwaIndexWrapper(settings, WorkDoer, Commands).Run(_fasta, File("idx"));
            Assert.Equal(File("idx"), prefix);
            // s1 gets two paired sets (30 + 20 pairs, so 100 reads under 50 names). s2 gets one
            // single-end set of 25 reads.
            var fastqs = Samples(new List<Fastq> { WriteReads("lane1", 30), WriteReads("lane2", 20) }, new List<Fastq> { WriteReads("lane3", 25, false) });
            var pipeline = BwaFactory.GetBwaAlignmentPipeline(Logger, Checkpointer, WorkDoer, Commands, settings, true);
            var bams = pipeline.Run(fastqs, prefix, Folder("out")).Await();

            Assert.Equal(new[] { "s1", "s2" }, bams.Keys.Select(s => s.Id));
            // Expected values per sample: s1 has 100 primary records and 50 names, s2 has 25 of
            // each. Flag 0x900 drops secondary (0x100) and supplementary (0x800) records so each
            // read is counted once.
            foreach (var (sample, count, names) in bams.Keys.Zip(new[] { 100, 25 }, new[] { 50, 25 }))
            {
                var bam = bams[sample].BamFile;
                Assert.Equal(Path.Combine(Dir, "out", sample.Id + ".sorted.bam"), bam.FullName);
                Assert.Equal(count.ToString(), Sh($"samtools view -c -F 0x900 {bam.FullName}").Trim());
                Assert.Equal(names.ToString(), Sh($"samtools view -F 0x900 {bam.FullName} | cut -f 1 | sort -u | wc -l").Trim());
                var header = Sh($"samtools view -H {bam.FullName}");
                Assert.Contains("SO:coordinate", header);
                Assert.Contains($"@RG\tID:{sample.Id}\tPL:RALNEDEX\tSM:{sample.Id}", header);
                // -F 4 keeps mapped records only, so every row has a contig in column 3 and a
                // 1-based position in column 4.
                var records = Sh($"samtools view -F 4 {bam.FullName}").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToList();
                Assert.All(records, r => Assert.Contains($"RG:Z:{sample.Id}", r));
                // The sort key is (contig rank, position). For example, (0, 2950) must come before
                // (1, 12), so a BAM not in coordinate order fails the comparison.
                var order = records.Select(r => (_contigs.Keys.ToList().IndexOf(r[2]), int.Parse(r[3]))).ToList();
                Assert.Equal(order.OrderBy(o => o), order);
            }
            return pipeline;
        }

        [Fact]
        public void BwaIndexWritesTheIndexBesideTheFasta()
        {
            // No target prefix is given, so the index goes next to the FASTA and the FASTA path
            // itself comes back as the prefix.
            var prefix = BwaFactory.GetBwaIndexWrapper(new ProgrammaticSettingsBuilder().ToSettings(), WorkDoer, Commands).Run(_fasta);
            Assert.Equal(_fasta, prefix);
            foreach (var extension in new[] { ".amb", ".ann", ".bwt", ".pac", ".sa" })
                Assert.True(System.IO.File.Exists(_fasta.FullName + extension), extension);
            // The .ann file lists the contig names, so chr2 appearing there shows both contigs
            // were indexed.
            Assert.Contains("chr2", System.IO.File.ReadAllText(_fasta.FullName + ".ann"));
        }

        [Fact]
        public void MemPipelineGivesOneSortedBamPerSampleWithAllItsReads()
        {
            var pipeline = AlignTwoSamples(new ProgrammaticSettingsBuilder().ToSettings());
            // bwa prints its usage, including a "Version:" line, when run with no arguments. "||
            // true" keeps the shell step from failing if grep finds nothing, and Split()[1] takes
            // the token after "Version:".
            string version = Sh("bwa 2>&1 | grep Version: || true").Split()[1];
            Assert.Equal(new Dictionary<string, string> { ["BWA-MEM"] = version }, pipeline.GetVersions());
        }

        [Fact]
        public void AlnPipelineChosenBySettingGivesOneSortedBamPerSample()
        {
            // This selects the backtrack aligner, which reports its version under "BWA-backtrack"
            // instead of "BWA-MEM".
            var settings = new ProgrammaticSettingsBuilder().WithSetting(BwaFactory.Settings.BwaAligner, BwaFactory.Aligners.Aln).ToSettings();
            var pipeline = AlignTwoSamples(settings);
            Assert.Equal(new[] { "BWA-backtrack" }, pipeline.GetVersions().Keys);
        }
    }
}
