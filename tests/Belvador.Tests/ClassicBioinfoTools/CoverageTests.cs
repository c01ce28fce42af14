/*
 * Tests the coverage pipeline and the bedGraph-to-bigWig converter on small BAM and FASTA inputs.
 * The pipeline test sends two samples through one pipeline run: one input carries contig lengths
 * and the other a chromosome list file. It checks the bgzipped bedGraph, its tabix index and the
 * bigWig for each, then moves the outputs twice and checks the links left behind. BigWigIntervals
 * reads a bigWig through the pyBigWig Python module, so intervals can be compared as printed
 * Python tuples.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belvador.ClassicBioinfoTools.BedTools;
using Belvador.ClassicBioinfoTools.KentUtils;
using Belvador.Framework.DataTypes;
using Belvador.SequencingFiles;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class CoverageTests : ToolTest
    {
        /// <summary>
        /// Both BAMs share this header. Its lengths also serve as the genome sizes for the first
        /// sample.
        /// </summary>
        private static readonly (string Name, int Length)[] Contigs = { ("chr1", 2000), ("chr12", 1000) };

        /// <summary>
        /// Prints (start, end, value) tuples with 0-based starts, and the asserts compare that text
        /// exactly.
        /// </summary>
        private string BigWigIntervals(IFileLocation bigWig, string chrom) =>
            Sh($"/usr/bin/python3 -c \"import pyBigWig; print(pyBigWig.open('{bigWig.FullName}').intervals('{chrom}'))\"").Trim();

        [Fact]
        public void CoveragePipelineMakesBedGraphIndexAndBigWigThenMoves()
        {
            // All reads match this all-A sequence. The 1-based starts 101 and 131 appear as
            // 0-based 100 and 130 in the bedGraph.
            string a = new string('A', 2000);
            // chr1: reads over [100,150) and [130,180) (depth 2 where they overlap); chr12: [300,350), [400,450).
            var records = ReadPair("p1", "chr1", a, 101, 131).Concat(ReadPair("p2", "chr12", a, 301, 401)).ToList();
            // Given contig lengths, the pipeline can also build a bigWig for this sample.
            var withGenome = CoverageInput.Create(WriteBam("a", Contigs, records), Contigs.ToDictionary(c => c.Name, c => c.Length));
            // The list names chr1 only, so the second sample's output keeps chr1 and drops chr12.
            System.IO.File.WriteAllText(Path.Combine(Dir, "chroms.txt"), "chr1\n");
            var withChromList = CoverageInput.Create(WriteBam("b", Contigs, records), File("chroms.txt"));

            var pipeline = CoveragePipelineFactory.CreateCoveragePipeline(Logger, WorkDoer, Checkpointer, Commands);
            var outputs = pipeline.Run(Samples(withGenome, withChromList), Folder("out"));

            // First is s1 (the lengths input) and last is s2 (the chromosome-list input).
            CoverageOutput first = outputs.Values.First(), second = outputs.Values.Last();
            Assert.Equal(Path.Combine(Dir, "out", "s1", "coverage.bedGraph.gz"), first.BedGraphFile.FullName);
            Assert.False(File("out/s1/coverage.bedGraph").Exists); // bgzip replaced it
            Assert.Equal(first.BedGraphFile.FullName + ".tbi", first.TabixFile.FullName);
            Assert.True(first.TabixFile.Exists && second.TabixFile.Exists);
            Assert.Equal("track type=bedGraph name=s1", Sh("zcat out/s1/coverage.bedGraph.gz | head -n 1").Trim());
            // Positions 140-145 fall inside [130,150), where the two chr1 reads overlap, so the
            // depth is 2.
            Assert.Equal("chr1\t130\t150\t2", Sh("tabix out/s1/coverage.bedGraph.gz chr1:140-145").Trim()); // the first chromosome, after the track line
            Assert.Equal("chr12\t400\t450\t1", Sh("tabix out/s1/coverage.bedGraph.gz chr12:410-420").Trim());
            // Depth is 1 on each side of the overlap: [100,130) is covered by the first read only
            // and [150,180) by the second only.
            Assert.Equal("((100, 130, 1.0), (130, 150, 2.0), (150, 180, 1.0))", BigWigIntervals(first.BigWigFile, "chr1"));
            Assert.Equal("((300, 350, 1.0), (400, 450, 1.0))", BigWigIntervals(first.BigWigFile, "chr12"));

            // The chromosome list keeps chr1 only, not chr12 (and drops the track line); no bigWig without GenomeInfo.
            Assert.Null(second.BigWigFile);
            Assert.False(File("out/s2/coverage.bw").Exists);
            var lines = Sh("zcat out/s2/coverage.bedGraph.gz").Trim().Split('\n');
            // Three lines are the three chr1 intervals; the track line and chr12 are both gone.
            Assert.Equal(3, lines.Length);
            Assert.All(lines, line => Assert.StartsWith("chr1\t", line));
            Assert.Equal("chr1\t130\t150\t2", Sh("tabix out/s2/coverage.bedGraph.gz chr1:140-145").Trim());

            var movedFolder = Folder("moved");
            // s2 gets a null bigWig destination because it produced no bigWig.
            var destinations = Samples(
                new CoverageOutput(File("moved/a.bedGraph.gz"), File("moved/a.bedGraph.gz.tbi"), File("moved/a.bw")),
                new CoverageOutput(File("moved/b.bedGraph.gz"), File("moved/b.bedGraph.gz.tbi"), null));
            var moved = outputs.Move(destinations);
            Assert.Equal(new[] { "a.bedGraph.gz", "a.bedGraph.gz.tbi", "a.bw", "b.bedGraph.gz", "b.bedGraph.gz.tbi" },
                Directory.GetFiles(movedFolder.FullName).Select(Path.GetFileName).OrderBy(n => n));
            // After Move, the old bigWig path is a symbolic link whose target is the new file.
            Assert.Equal(File("moved/a.bw").FullName, new FileInfo(first.BigWigFile.FullName).LinkTarget);
            Assert.Null(moved.Values.Last().BigWigFile);

            // EasyMove keeps the file names and only changes the folder.
            var final = moved.Values.First().EasyMove(Folder("final"));
            Assert.Equal(File("final/a.bw").FullName, final.BigWigFile.FullName);
            Assert.True(final.BedGraphFile.Exists && final.TabixFile.Exists && final.BigWigFile.Exists);
            // The original path now resolves through out to moved to final.
            Assert.Equal("((300, 350, 1.0), (400, 450, 1.0))", BigWigIntervals(first.BigWigFile, "chr12")); // through both links
        }

        [Fact]
        public void BedGraphToBigWigConverterWritesChromSizesInContigOrder()
        {
            // Contig names are given out of name order, so a sorted chrom.sizes would not match.
            WriteFasta("genome.fa", ("chr2", 300), ("chr10", 500), ("chr1", 400));
            // The track line and the chr10-before-chr1 order are part of the input the converter
            // has to accept.
            System.IO.File.WriteAllText(Path.Combine(Dir, "cov.bedGraph"), "track type=bedGraph\nchr10\t10\t20\t3\nchr1\t0\t5\t1.5\n");
            var converter = new FormatConverterFactory(Logger, WorkDoer, Commands).GetBedGraphToBigWigConverter();

            var bigWig = converter.Convert(File("cov.bedGraph"), new GenomeMetadata(File("genome.fa")), Folder("bw"));

            Assert.Equal(File("bw/cov.bigwig").FullName, bigWig.FullName);
            // chrom.sizes follows the FASTA order, not name order.
            Assert.Equal("chr2\t300\nchr10\t500\nchr1\t400\n", System.IO.File.ReadAllText(Path.Combine(Dir, "bw", "chrom.sizes")));
            var bytes = System.IO.File.ReadAllBytes(bigWig.FullName);
            Assert.Equal(0x888FFC26u, System.BitConverter.ToUInt32(bytes, 0)); // bigWig magic number
            // "((10, 20, 3.0),)" is Python's form of a one-element tuple.
            Assert.Equal("((10, 20, 3.0),)", BigWigIntervals(bigWig, "chr10"));
        }
    }
}
