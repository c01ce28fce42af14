using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belvador.Framework.DataTypes;
using Belvador.SequencingFiles;

namespace Belvador.Tests
{
    /// <summary>
    /// A small genome laid out as a reference (root/Sequence/WholeGenomeFasta, root/Annotation/PARv5.bed)
    /// and BAMs of 50-base reads tiled with a chosen depth per contig.
    /// </summary>
    public abstract class PloidyTest : ToolTest
    {
        protected static readonly (string Name, int Length)[] Contigs = { ("chr1", 3000), ("chr2", 3000), ("chrX", 4000), ("chrY", 3000) };
        protected const string ParBed = "chrX\t0\t500\nchrX\t3500\t4000\nchrY\t0\t500\n";
        protected readonly GenomeMetadata Genome;
        private readonly Dictionary<string, string> _sequences;

        protected PloidyTest()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "Sequence", "WholeGenomeFasta"));
            _sequences = WriteFasta("Sequence/WholeGenomeFasta/genome.fa", Contigs);
            System.IO.File.WriteAllText(Path.Combine(Folder("Annotation").FullName, "PARv5.bed"), ParBed);
            Genome = new GenomeMetadata(File("Sequence/WholeGenomeFasta/genome.fa"));
        }

        /// <summary>
        /// A BAM with depth 2 on the autosomes and the given depths (0, 1 or 2) on chrX and chrY.
        /// </summary>
        protected Bam SampleBam(string name, int depthX, int depthY)
        {
            var depths = new Dictionary<string, int> { ["chr1"] = 2, ["chr2"] = 2, ["chrX"] = depthX, ["chrY"] = depthY };
            var records = Contigs.Where(c => depths[c.Name] > 0).SelectMany(c =>
                Enumerable.Range(0, (c.Length - 50) * depths[c.Name] / 50 + 1).Select(i => 1 + i * 50 / depths[c.Name]).Select(pos =>
                    $"{c.Name}_{pos}\t0\t{c.Name}\t{pos}\t60\t50M\t*\t0\t0\t{_sequences[c.Name].Substring(pos - 1, 50)}\t{new string('I', 50)}"));
            return WriteBam(name, Contigs, records);
        }
    }
}
