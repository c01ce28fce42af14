/*
 * Checks reading and writing of RNA amplicon manifests: tab-separated text with a Header key-value
 * section and a Targets table in which multi-segment rows separate values with semicolons. The
 * reader takes either a file or a text reader plus a location; the writer takes a manifest, a
 * destination and extra header keys. Tests cover the parsed values, a write-then-read round trip,
 * and the error messages for malformed input and refused writer options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belvador.Manifests.RnaAmplicon;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class RnaAmpliconManifestTests : IDisposable
    {
        // Format 2.1; header keys in other spellings; T2 has two segments sharing one Chromosome
        // value; T3 has no gene information.
        private const string Manifest =
            "[Header]\n" +
            "Manifest Name\tTestPanel\n" +
            "Manifest Format Version\t2.1\n" +
            "manifest file version\t1.3\n" +
            "BuildID\thg19\n" +
            "Gene Model ID\tRefSeq\n" +
            "\n" +
            "[Targets]\n" +
            "Target ID\tTarget Type\tGene\tTranscript ID\tExon\tChromosome\tPosition\tAlignment\tStrand\tFull Amplicon Sequence\tTarget Start\tTarget Length\tTarget Number\n" +
            "T1\tRnaExonVariant\tGENE1\tNM_1\t2\tchr1\t100\t10M\tPlus\tACGTACGTAC\t3\t5\t1\n" +
            "T2\tFusion\tGENEA;GENEB\tNM_A;NM_B\t3;1\tchr2\t200;500\t6M;4M\tPlus;Minus\tACGTACGTNN\t1\t10\t2\n" +
            "T3\tExpressionControl\t\t\t\tchr3\t50\t8M\tMinus\tacgtacgt\t1\t8\t-1\n";

        /// <summary>
        /// A unique temp subfolder per test instance, which Dispose removes along with everything
        /// in it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("rna").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private IFileLocation WriteFile(string name, string text)
        {
            var file = new FileLocation(Path.Combine(_dir, name));
            File.WriteAllText(file.FullName, text);
            return file;
        }

        [Fact]
        public void ReadManifest_ReadsHeaderTargetsAndSegments()
        {
            var file = WriteFile("panel.txt", Manifest);
            var manifest = RnaAmpliconManifestReader.ReadManifest(file);

            var header = manifest.Header;
            // The format version is parsed into a Version (2.1); the other header values stay
            // strings.
            Assert.Equal(("TestPanel", "1.3", new Version(2, 1), "hg19", "RefSeq"),
                (header.ManifestName, header.ManifestFileVersion, header.ManifestFormatVersion, header.BuildID, header.GeneModelID));
            Assert.Equal(file.FullName, manifest.Filename.FullName);
            Assert.Equal(new[] { "T1", "T2", "T3" }, manifest.Targets.Select(t => t.TargetID));

            var t1 = manifest.Targets[0];
            // Target Start and Position both come back one lower (3→2 and 100→99), while Target
            // Length and Target Number are unchanged.
            Assert.Equal((TargetType.RnaExonVariant, 2, 5, 1), (t1.TargetType, t1.TargetStart, t1.TargetLength, t1.TargetNumber));
            var s1 = Assert.Single(t1.Segments);
            Assert.Equal(("chr1", 99, "10M", Strand.Plus), (s1.Chromosome, s1.Position, s1.Alignment.ToString(), s1.Strand));
            Assert.Equal(("GENE1", "2", "NM_1"), (s1.GeneInformation.GeneName, s1.GeneInformation.Exon, s1.GeneInformation.TranscriptID));

            // T2's semicolon lists give two segments; its single Chromosome value applies to both,
            // and each other column supplies one value per segment (200;500 becomes 199 and 499).
            var segments = manifest.Targets[1].Segments;
            Assert.Equal(2, segments.Length);
            Assert.All(segments, s => Assert.Equal("chr2", s.Chromosome));
            Assert.Equal(new[] { 199, 499 }, segments.Select(s => s.Position));
            Assert.Equal(new[] { "6M", "4M" }, segments.Select(s => s.Alignment.ToString()));
            Assert.Equal(new[] { Strand.Plus, Strand.Minus }, segments.Select(s => s.Strand));
            Assert.Equal(("GENEB", "1", "NM_B"), (segments[1].GeneInformation.GeneName, segments[1].GeneInformation.Exon, segments[1].GeneInformation.TranscriptID));

            var t3 = manifest.Targets[2];
            // The lower-case sequence is kept as written, and a Target Number of -1 is accepted.
            Assert.Equal(("acgtacgt", -1), (t3.FullAmpliconSequence, t3.TargetNumber));
            // Empty gene, transcript and exon columns give null GeneInformation rather than empty
            // strings.
            Assert.Null(Assert.Single(t3.Segments).GeneInformation);
        }

        [Fact]
        public void WriteManifest_ThenReadManifest_GivesSameTargetsAndFormat22()
        {
            var manifest = RnaAmpliconManifestReader.ReadManifest(WriteFile("panel.txt", Manifest));
            var output = new FileLocation(Path.Combine(_dir, "written.txt"));
            RnaAmpliconManifestWriter.WriteManifest(manifest, output, new Dictionary<string, string> { { "Comment", "test" } });

            // The manifest was read as 2.1 but is written as format 2.2.
            Assert.Contains("Manifest Format Version\t2.2", File.ReadAllLines(output.FullName));
            var reread = RnaAmpliconManifestReader.ReadManifest(output);
            Assert.Equal(new Version(2, 2), reread.Header.ManifestFormatVersion);
            Assert.Equal(("TestPanel", "1.3", "hg19", "RefSeq"),
                (reread.Header.ManifestName, reread.Header.ManifestFileVersion, reread.Header.BuildID, reread.Header.GeneModelID));
            Assert.Equal(Describe(manifest), Describe(reread));
        }

        private static IEnumerable<string> Describe(RnaAmpliconManifest manifest)
        {
            // Flattens each target and its segments into one string so that two manifests compare
            // field by field; ?. turns missing gene information into empty text.
            return manifest.Targets.Select(t =>
                $"{t.TargetID} {t.TargetType} {t.TargetNumber} {t.FullAmpliconSequence} {t.TargetStart} {t.TargetLength} " +
                string.Join(" ", t.Segments.Select(s =>
                    $"{s.Chromosome}:{s.Position}:{s.Alignment}:{s.Strand}:{s.GeneInformation?.GeneName}:{s.GeneInformation?.Exon}:{s.GeneInformation?.TranscriptID}")));
        }

        [Theory]
        [InlineData("\tExon\tChromosome", "\tChromosome", "Missing required column Exon")]
        [InlineData("T2\t", "T1\t", "Duplicate target ID \"T1\"")]
        [InlineData("RnaExonVariant\t", "RnaExonVariantWildType\t", "RnaExonVariantWildType is not valid for format version 2.1")]
        [InlineData("ACGTACGTNN", "ACGTXCGTNN", "Illegal characters in amplicon sequence")]
        [InlineData("\tPlus\tACGTACGTAC", "\tPlus;Minus\tACGTACGTAC", "Number of values in Strand")]
        public void ReadManifest_RejectsBrokenManifests(string find, string replace, string message)
        {
            // Each case changes one substring of the valid manifest: it drops the Exon column,
            // renames T2 to T1, uses a target type not allowed in 2.1, puts X into a sequence, or
            // gives T1 two strands for one segment.
            var text = Manifest.Replace(find, replace);
            var ex = Assert.Throws<RalnedexException>(() =>
                RnaAmpliconManifestReader.ReadManifest(new StringReader(text), new FileLocation("broken.txt")));
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void WriteManifest_RejectsStandardExtraKeyAndEncryption()
        {
            var manifest = RnaAmpliconManifestReader.ReadManifest(new StringReader(Manifest), new FileLocation("panel.txt"));

            // "build id" names the standard BuildID key in a different spelling, so the writer
            // refuses it as an extra key.
            var ex = Assert.Throws<RalnedexException>(() => RnaAmpliconManifestWriter.WriteManifest(manifest, new StringWriter(),
                new Dictionary<string, string> { { "build id", "hg38" } }));
            Assert.Contains("standard header keys", ex.Message);

            var output = new FileLocation(Path.Combine(_dir, "encrypted.txt"));
            // Encryption is refused before the file is created: the output does not exist
            // afterwards.
            ex = Assert.Throws<RalnedexException>(() => RnaAmpliconManifestWriter.WriteManifest(manifest, output, encrypt: true));
            Assert.Contains("encrypted RNA amplicon manifests are not supported", ex.Message);
            Assert.False(output.Exists);
        }
    }
}
