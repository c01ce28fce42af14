/*
 * Tests the samtools wrappers (faidx, index, merge, mpileup, region extraction, sort and cat) on
 * BAMs built from a two-contig reference. The constructor writes the FASTA and keeps its
 * sequences, so read pairs can be cut to match the reference. Pairs places four pairs at fixed
 * positions whose overlaps the tests depend on, and Count reports a BAM's record count through
 * samtools. MpileupTests checks Mpileup's parsing of single text records without running any tool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Belvador.ClassicBioinfoTools.SamTools;
using Belvador.Framework.DataTypes;
using Belvador.Framework.WorkManagement;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class SamtoolsTests : ToolTest
    {
        private static readonly (string Name, int Length)[] Contigs = { ("chr1", 1000), ("chr2", 600) };
        /// <summary>
        /// Reads are cut from these sequences, and the mpileup test reads reference bases from
        /// them.
        /// </summary>
        private readonly Dictionary<string, string> _sequences;
        private readonly SamtoolsFactory _factory;

        public SamtoolsTests()
        {
            _sequences = WriteFasta("ref.fa", Contigs);
            _factory = new SamtoolsFactory(Logger, WorkDoer, Commands);
        }

        /// <summary>
        /// Read pairs (read 1 forward at the first position, read 2 reverse at the second): p1 chr1
        /// 100/300, p2 chr1 20/110, p3 chr1 125/400, p4 chr2 50/200; no pair overlaps itself.
        /// </summary>
        private IEnumerable<string> Pairs(string prefix = "p") =>
            ReadPair(prefix + 1, "chr1", _sequences["chr1"], 100, 300)
                .Concat(ReadPair(prefix + 2, "chr1", _sequences["chr1"], 20, 110))
                .Concat(ReadPair(prefix + 3, "chr1", _sequences["chr1"], 125, 400))
                .Concat(ReadPair(prefix + 4, "chr2", _sequences["chr2"], 50, 200));

        /// <summary>
        /// Counts every record with no flag filter; each pair adds 2.
        /// </summary>
        private int Count(Bam bam) => int.Parse(Sh($"samtools view -c {bam.BamFile.FullName}").Trim());

        [Fact]
        public void FaidxWritesTheFastaIndex()
        {
            // File.Delete does nothing when the file is absent. Deleting first makes sure the
            // checked .fai was written by the indexer.
            System.IO.File.Delete(Path.Combine(Dir, "ref.fa.fai"));
            var fai = _factory.GetSamtoolsFastaIndexer().Index(File("ref.fa"));
            Assert.Equal(File("ref.fa.fai"), fai);
            // Only the name and length columns are compared; the remaining .fai columns hold file
            // offsets.
            Assert.Equal(new[] { "chr1\t1000", "chr2\t600" }, System.IO.File.ReadAllLines(fai.FullName).Select(l => string.Join("\t", l.Split('\t').Take(2))));
        }

        [Fact]
        public void IndexWritesTheBaiAndVersionIsSamtools()
        {
            var bam = WriteBam("a", Contigs, Pairs());
            System.IO.File.Delete(bam.Index.FullName);
            var indexer = _factory.GetSamtoolsIndexer();
            var indexed = indexer.GenerateIndex(Samples(bam));
            // The indexer hands back the same Bam object it was given, not a copy.
            Assert.Same(bam, indexed.Values.Single());
            Assert.True(bam.Index.Exists);
            // The first line of "samtools --version" is "samtools" followed by the version, so
            // Split()[1] picks the version.
            Assert.Equal(Sh("samtools --version").Split()[1], indexer.GetVersions()["SAMtools"]);
        }

        [Fact]
        public void MergeHoldsTheReadsOfEveryInput()
        {
            // a holds 4 pairs (8 records). Take(4) keeps the first 4 lines of b, which is 2 pairs.
            // Merged: 8 + 4 = 12.
            var bams = new List<Bam> { WriteBam("a", Contigs, Pairs("a")), WriteBam("b", Contigs, Pairs("b").Take(4)) };
            var merged = _factory.GetSamtoolsMerger().Merge(Samples(bams), Samples(File("merged.bam")));
            Assert.Equal(File("merged.bam"), merged.Values.Single().BamFile);
            Assert.Equal(12, Count(merged.Values.Single()));
        }

        [Fact]
        public void MpileupParsesEachPositionOfTheRegion()
        {
            // Index 140 is 0-based, so the N lands at 1-based position 141.
            var withN = _sequences["chr1"].Remove(140, 1).Insert(140, "N"); // read 1 of p5 has an N at 141
            var bam = WriteBam("a", Contigs, Pairs().Concat(ReadPair("p5", "chr1", withN, 130, 500)));
            var pileups = _factory.GetSamtoolsMpileup().RunMpileup(Samples(bam), "chr1:140-142", File("ref.fa")).Values.Single();
            Assert.Equal(new[] { 140, 141, 142 }, pileups.Select(p => p.Position));
            foreach (var pileup in pileups)
            {
                // read 1 of p1, p3 and p5 (forward), read 2 of p2 (reverse)
                char reference = _sequences["chr1"][pileup.Position - 1];
                // Only position 141 has the N read, so one of the four reads there stops
                // supporting the reference.
                int n = pileup.Position == 141 ? 1 : 0;
                Assert.Equal(("chr1", reference, 4), (pileup.Chromosome, pileup.ReferenceBase, pileup.Depth));
                // Matches on both strands count toward the reference base. Querying in lower case
                // still counts all of them, as MpileupTests shows with "a" counting both '.' and
                // ','.
                Assert.Equal(4 - n, pileup.countReadsSupporting(char.ToLower(reference).ToString()));
                Assert.Equal(n, pileup.countReadsSupporting("N"));
                // Any base other than the reference has no support.
                Assert.Equal(0, pileup.countReadsSupporting(reference == 'A' ? "C" : "A"));
            }
        }

        [Fact]
        public void RegionExtractionByRegionStringAndByBed()
        {
            var bams = Samples(WriteBam("a", Contigs, Pairs()));
            var byRegion = _factory.GetSamtoolsRegionExtractor().ExtractRegion(bams, "chr1:1-129", Folder("region")).Values.Single();
            // read 1 of p1 and p3, both reads of p2
            Assert.Equal(4, Count(byRegion));
            // The BED interval 0-600 spans all of chr2, which holds only the two reads of p4.
            System.IO.File.WriteAllText(Path.Combine(Dir, "chr2.bed"), "chr2\t0\t600\n");
            var byBed = _factory.GetSamtoolsRegionExtractor().ExtractRegion(bams, File("chr2.bed"), Folder("bed")).Values.Single();
            Assert.Equal(Path.Combine(Dir, "bed", "sample1_S0_chr2.bam"), byBed.BamFile.FullName);
            Assert.Equal(2, Count(byBed));
        }

        [Fact]
        public void SortOrdersByCoordinate()
        {
            // The header holds only @SQ lines, and the reads are written in reverse so the input
            // is out of order.
            var sam = Contigs.Select(c => $"@SQ\tSN:{c.Name}\tLN:{c.Length}").Concat(Pairs().Reverse());
            System.IO.File.WriteAllLines(Path.Combine(Dir, "u.sam"), sam);
            Sh("samtools view -b -o u.bam u.sam");
            var sorted = _factory.GetSamtoolsSorter().Sort(Samples(new Bam(File("u.bam"))), Folder("sorted")).Values.Single();
            Assert.Equal(Path.Combine(Dir, "sorted", "s1.sorted.bam"), sorted.BamFile.FullName);
            Assert.Contains("SO:coordinate", Sh("samtools view -H sorted/s1.sorted.bam"));
            // chr1 comes before chr2 in the header, so all chr1 positions (20 to 400) precede the
            // chr2 ones (50, 200).
            Assert.Equal("20 100 110 125 300 400 50 200", string.Join(" ", Sh("samtools view sorted/s1.sorted.bam | cut -f 4").Split('\n', StringSplitOptions.RemoveEmptyEntries)));
        }

        [Fact]
        public void CatJoinsASamplesBamsAndPassesASingleBamOn()
        {
            // a and c hold 4 pairs (8 records) each. b keeps 2 lines, which is one pair.
            Bam a = WriteBam("a", Contigs, Pairs("a")), b = WriteBam("b", Contigs, Pairs("b").Take(2)), c = WriteBam("c", Contigs, Pairs("c"));
            var combined = _factory.GetSamtoolsCatWrapper().Run(Samples(new List<Task<Bam>> { a.AsTask(), b.AsTask() }, new List<Task<Bam>> { c.AsTask() }), Folder("cat")).Await();
            // s1 joins a and b (8 + 2 = 10), and s2 has only c (8).
            Assert.Equal(new[] { 10, 8 }, combined.Values.Select(Count));
            Assert.Equal(new[] { "s1.combined.bam", "s2.combined.bam" }, combined.Values.Select(bam => bam.BamFile.Name));
        }
    }

    /// <summary>
    /// Parses mpileup text records directly, with no BAM or external tool.
    /// </summary>
    public class MpileupTests
    {
        [Fact]
        public void BasesAreSplitIntoAlleles()
        {
            // . , +2cg T -1A ^G , $ * n  ->  A, ACG, T, -, A, -, N
            var pileup = Mpileup.CreateFromString("chr1\t5\tA\t7\t.,+2cgT-1A^G,$*n\tIIIIIII");
            Assert.Equal(("chr1", 5, 'A', 7), (pileup.Chromosome, pileup.Position, pileup.ReferenceBase, pileup.Depth));
            // The asserted counts: ^G marks a read start with its mapping-quality character and
            // adds no G, and * counts toward "-". No allele is C.
            Assert.Equal(new[] { 2, 1, 1, 2, 1, 0, 0 }, new[] { "a", "ACG", "T", "-", "N", "G", "C" }.Select(pileup.countReadsSupporting));
        }

        [Fact]
        public void BadRecordsAreRejected()
        {
            // Each record here must be refused: one with an unknown symbol, one whose only entry
            // is an insertion, and one with no base and quality columns.
            Assert.Throws<AggregateException>(() => Mpileup.CreateFromString("chr1\t5\tA\t1\t?\tI"));
            Assert.Throws<AggregateException>(() => Mpileup.CreateFromString("chr1\t5\tA\t1\t+1C\tI"));
            Assert.Throws<AggregateException>(() => Mpileup.CreateFromString("chr1\t5\tA\t1"));
        }
    }
}
