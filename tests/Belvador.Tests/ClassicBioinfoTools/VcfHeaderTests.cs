/*
 * Tests the tabix wrapper's indexing and VCF header rewriting, plus the reheader utility that
 * edits VCFs in place. WriteVcf makes a bgzipped two-record VCF, and Header and Body split a VCF
 * into its '#' lines and its records through zcat. The tests compare those pieces exactly, so
 * every rewrite must keep the record text intact and place header lines in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvador.ClassicBioinfoTools;
using Belvador.ClassicBioinfoTools.Tabix;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Settings;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class VcfHeaderTests : ToolTest
    {
        /// <summary>
        /// Reused as a header line that already exists, to check that adding the identical line is
        /// accepted without a duplicate.
        /// </summary>
        private const string Dp = "##INFO=<ID=DP,Number=1,Type=Integer,Description=\"Depth\">";
        private const string Columns = "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tNA1";
        /// <summary>
        /// Every rewrite is checked against this exact body, so any change to a record fails.
        /// </summary>
        private const string Records = "chr1\t100\t.\tA\tG\t50\tPASS\tDP=10\tGT\t0/1\nchr1\t200\t.\tC\tT\t60\tPASS\tDP=20\tGT\t1/1\n";

        /// <summary>
        /// Builds a new wrapper on each access.
        /// </summary>
        private TabixWrapper Tabix => TabixWrapperFactory.GetTabixWrapper(Logger, WorkDoer, Commands);

        /// <summary>
        /// A bgzipped VCF (no index) with two records.
        /// </summary>
        private Vcf WriteVcf(string name)
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, name), $"##fileformat=VCFv4.1\n{Dp}\n##contig=<ID=chr1,length=1000>\n{Columns}\n{Records}");
            // bgzip -f replaces the plain file with name.gz.
            Sh($"bgzip -f {name}");
            return new Vcf(File(name + ".gz"));
        }

        /// <summary>
        /// TrimEnd drops the final newline so the split leaves no empty last entry.
        /// </summary>
        private string[] Header(IFileLocation vcf) => Sh($"zcat {vcf.FullName} | grep '^#'").TrimEnd('\n').Split('\n');

        private string Body(IFileLocation vcf) => Sh($"zcat {vcf.FullName} | grep -v '^#'");

        [Fact]
        public void BuildTabixIndexIndexesVcfAndSkipsMissingFileWithWarning()
        {
            var vcf = WriteVcf("a.vcf");

            var index = Tabix.BuildTabixIndex(vcf.VcfFile, TabixFileType.Vcf);

            Assert.Equal(vcf.TabixIndex.FullName, index.FullName);
            // The query 150-250 returns only the record at 200, which shows the index works.
            Assert.StartsWith("chr1\t200\t", Sh("tabix a.vcf.gz chr1:150-250"));
            Assert.Null(Tabix.BuildTabixIndex(File("missing.vcf.gz"), TabixFileType.Vcf));
            Assert.Contains("WARN Cannot build tabix index for missing file. Skipping: " + File("missing.vcf.gz").FullName, Log.ToString());
        }

        [Fact]
        public void ReheaderWritesTheNewHeaderIntoTheOutputFolder()
        {
            var first = WriteVcf("a.vcf");
            var second = WriteVcf("b.vcf");
            string[] newHeader = { "##fileformat=VCFv4.2", "##source=test", Columns };

            // s2's header has no fileformat line. The explicit type argument lets the array and
            // the Skip result share one sample type.
            var outputs = Tabix.ReheaderVcfs(Samples(first, second), Samples<IEnumerable<string>>(newHeader, newHeader.Skip(1)), Folder("out"));

            Assert.Equal(new[] { File("out/a.vcf.gz").FullName, File("out/b.vcf.gz").FullName }, outputs.Values.Select(v => v.VcfFile.FullName));
            Assert.Equal(newHeader, Header(outputs.Values.First().VcfFile));
            Assert.Equal(newHeader.Skip(1), Header(outputs.Values.Last().VcfFile));
            Assert.Equal(Records, Body(outputs.Values.Last().VcfFile));
            // No *.header.txt working files may be left in the output folder.
            Assert.Empty(System.IO.Directory.GetFiles(Folder("out").FullName, "*.header.txt"));
            Assert.Equal(Dp, Header(first.VcfFile)[1]); // the input stays as it was

            var single = Tabix.ReheaderVcf(first, newHeader, Folder("single"));
            Assert.Equal(File("single/a.vcf.gz").FullName, single.VcfFile.FullName);
            Assert.Equal(newHeader, Header(single.VcfFile));

            // Inputs of one name from two folders get outputs of their own.
            Sh("mkdir other && cp a.vcf.gz other/");
            var sameName = Tabix.ReheaderVcfs(Samples(first, new Vcf(File("other/a.vcf.gz"))), Samples<IEnumerable<string>>(newHeader, newHeader.Skip(1)), Folder("same"));
            // Each output keeps its own header, so neither overwrote the other.
            Assert.Equal(new[] { newHeader, newHeader.Skip(1).ToArray() }, sameName.Values.Select(v => Header(v.VcfFile)));
        }

        [Fact]
        public void AddHeadersKeepsExistingLinesAndAddOrReplaceReplacesTheSameKey()
        {
            var vcf = WriteVcf("a.vcf");
            const string af = "##INFO=<ID=AF,Number=A,Type=Float,Description=\"Allele frequency\">";
            const string newDp = "##INFO=<ID=DP,Number=1,Type=Integer,Description=\"Read depth\">";

            // Dp matches an existing line exactly and is not added again. af goes after the
            // existing meta lines and before #CHROM.
            var added = Tabix.AddHeadersToVcf(vcf, new[] { af, Dp }, Folder("added"));
            Assert.Equal(new[] { "##fileformat=VCFv4.1", Dp, "##contig=<ID=chr1,length=1000>", af, Columns }, Header(added.VcfFile));
            Assert.Equal(Records, Body(added.VcfFile));
            // An existing key with other text is refused when adding.
            Assert.Throws<RalnedexException>(() => Tabix.AddHeadersToVcf(vcf, new[] { newDp }, Folder("refused")));

            // The new DP line takes the old one's place, and af is appended as when adding.
            var replaced = Tabix.AddOrReplaceHeadersInVcf(vcf, new[] { newDp, af }, Folder("replaced"));
            Assert.Equal(new[] { "##fileformat=VCFv4.1", newDp, "##contig=<ID=chr1,length=1000>", af, Columns }, Header(replaced.VcfFile));
            Assert.Equal(Records, Body(replaced.VcfFile));
        }

        [Fact]
        public void VcfReheaderUtilityAddsPerFileAndSharedLinesInPlace()
        {
            // The shared line is given without "##", and the output shows it with the prefix.
            var settings = new ProgrammaticSettingsBuilder().WithSetting(VcfReheaderUtilityFactory.Settings.ExtraVcfHeader, "pipeline=test").ToSettings();
            var utility = VcfReheaderUtilityFactory.GetVcfReheaderUtility(settings, Tabix);
            var first = WriteVcf("a.vcf").VcfFile;
            // The index is built before the rewrite so the test can check what becomes of it.
            var staleIndex = Tabix.BuildTabixIndex(first, TabixFileType.Vcf);
            var second = WriteVcf("b.vcf").VcfFile;
            utility.AddFile(first);
            // Registering the same file twice throws.
            Assert.Throws<ArgumentException>(() => utility.AddFile(first));
            // "sample=a" gains the "##" prefix; the second file's line already has it.
            utility.AddHeaderLineToFile(first, "sample=a");
            utility.AddHeaderLinesToFile(second, new List<string> { "##sample=b" });
            Assert.True(utility.HasAdditionalHeaderLines());

            utility.ReheaderFiles(Folder("tmp"));

            // Skip(3) passes the fileformat, DP and contig lines. The per-file line comes before
            // the shared one, and both come before #CHROM.
            Assert.Equal(new[] { "##sample=a", "##pipeline=test", Columns }, Header(first).Skip(3));
            Assert.Equal(new[] { "##sample=b", "##pipeline=test", Columns }, Header(second).Skip(3));
            Assert.Equal(Records, Body(first));
            Assert.False(staleIndex.Exists); // its offsets no longer fit the file
            Assert.Equal(Records, Body(second));
            // With default settings there is no shared line and nothing is registered.
            Assert.False(VcfReheaderUtilityFactory.GetVcfReheaderUtility(new ProgrammaticSettingsBuilder().ToSettings(), Tabix).HasAdditionalHeaderLines());
        }
    }
}
