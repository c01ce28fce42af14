/*
 * Checks the ploidy corrector on the small genome that PloidyTest builds. It covers predicting a
 * sex-chromosome karyotype per sample, rewriting VCF genotypes that conflict with a male's single
 * X outside the pseudoautosomal regions, writing a per-region copy-number VCF, and storing the
 * karyotype in VCF headers and reading it back. Each test builds the corrector with a real
 * estimator and a tabix wrapper, and reads results back through bgzip, tabix or cat run by Sh. The
 * genotype test runs on both plain and bgzip-compressed input.
 */
using System.IO;
using System.Linq;
using Belvador.ClassicBioinfoTools.Tabix;
using Belvador.Framework.DataTypes;
using Belvador.SequencingFiles;
using Ralnedex.SecondaryAnalysis.VariantCalling;
using Xunit;

namespace Belvador.Tests
{
    public class PloidyCorrectorTests : PloidyTest
    {
        private readonly ITabixWrapper _tabix;
        private readonly PloidyCorrector _corrector;

        public PloidyCorrectorTests()
        {
            // Built from the base class's logger, work doer and commands; the same wrapper serves
            // the corrector and the header test.
            _tabix = TabixWrapperFactory.GetTabixWrapper(Logger, WorkDoer, Commands);
            _corrector = new PloidyCorrector(Logger, WorkDoer, new PloidyEstimator(Logger, WorkDoer, "samtools", false, Commands), _tabix, false);
        }

        /// <summary>
        /// A one-sample VCF line with fixed REF A, ALT G and QUAL 50, and a FORMAT holding only GT.
        /// </summary>
        private static string Record(string chrom, int pos, string filter, string gt) => $"{chrom}\t{pos}\t.\tA\tG\t50\t{filter}\t.\tGT\t{gt}";

        [Fact]
        public void UpdateSamplePloidyInfoWithPredictedPloidy_PredictsEachSampleButNotWithoutAllosomes()
        {
            var male = SampleBam("male", 1, 1);
            // The first sample has no provided ploidy; the second declares male although its BAM
            // is female, which only produces a warning.
            var infos = Samples(new SamplePloidyInfo(), new SamplePloidyInfo { ProvidedPloidy = SexPloidyInfo.NormalMale });
            var updated = _corrector.UpdateSamplePloidyInfoWithPredictedPloidy(Folder("work"), Samples(male, SampleBam("female", 2, 0)), Samples(Genome, Genome), infos);
            Assert.Equal(new[] { SexPloidyInfo.NormalMale, SexPloidyInfo.NormalFemale }, updated.Values.Select(info => info.PredictedPloidy));
            Assert.Contains("WARN Mismatch between provided ploidy (X1, Y1) and predicted ploidy (X2, Y0)", Log.ToString());

            // A genome with only autosomes: prediction is skipped and the same info object is
            // returned unchanged.
            WriteFasta("autosomes.fa", ("chr1", 3000), ("chr2", 3000));
            var unchanged = new SamplePloidyInfo();
            var result = _corrector.UpdateSamplePloidyInfoWithPredictedPloidy(Folder("work2"), Samples(male),
                Samples(new GenomeMetadata(File("autosomes.fa"))), Samples(unchanged));
            Assert.Same(unchanged, result.Values.Single());
            Assert.False(unchanged.IsPloidyPredicted);
            Assert.Contains("reference genome 'autosomes' has no allosomes", Log.ToString());
        }

        [Theory]
        [InlineData("calls.vcf")]
        [InlineData("calls.vcf.gz")]
        public void ProcessVcfFile_CorrectsHaploidCallsOutsideParsOfAMale(string name)
        {
            string[] header = { "##fileformat=VCFv4.1", "##FILTER=<ID=LowQ,Description=\"Low\">", "##FORMAT=<ID=GT,Number=1,Type=String,Description=\"Genotype\">", "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\ts1" };
            // Records: one autosomal; two inside the chrX PAR (100 and 500); two outside it (1000
            // homozygous, and 2000 heterozygous and already filtered LowQ).
            string[] records = { Record("chr1", 100, "PASS", "1/1"), Record("chrX", 100, "PASS", "0/1"), Record("chrX", 500, "PASS", "1/1"), Record("chrX", 1000, "PASS", "1/1"), Record("chrX", 2000, "LowQ", "0/1") };
            System.IO.File.WriteAllLines(Path.Combine(Dir, "calls.vcf"), header.Concat(records));
            if (name.EndsWith(".gz")) Sh("bgzip calls.vcf");
            var info = new SamplePloidyInfo { PredictedPloidy = SexPloidyInfo.NormalMale };

            // Outside the PAR, 1/1 becomes the haploid call 1, and 0/1 keeps its genotype but gets
            // PLOIDY_CONFLICT appended to its filter after a semicolon; calls inside the PAR and
            // on autosomes are untouched.
            _corrector.ProcessVcfFile(Path.Combine(Dir, name), info, _corrector.GetParRegions(Genome), Genome);

            // Read back through bgzip -dc for the compressed file, or cat for the plain one.
            var lines = Sh(name.EndsWith(".gz") ? $"bgzip -dc {name}" : $"cat {name}").TrimEnd('\n').Split('\n');
            var expectedHeader = header.ToList();
            // Only the plain output is expected to gain the PLOIDY_CONFLICT FILTER header line,
            // placed after the existing LowQ one.
            if (!name.EndsWith(".gz")) expectedHeader.Insert(2, "##FILTER=<ID=PLOIDY_CONFLICT,Description=\"Genotype call from variant caller not consistent with chromosome ploidy\">");
            // chrX:500 is the PAR's last base (BED 0-500).
            Assert.Equal(expectedHeader.Concat(new[] { records[0], records[1], records[2], Record("chrX", 1000, "PASS", "1"), Record("chrX", 2000, "LowQ;PLOIDY_CONFLICT", "0/1") }), lines);
            // The rewrite leaves no .old file beside the VCF.
            Assert.False(System.IO.File.Exists(Path.Combine(Dir, name + ".old")));
            // A .vcf.gz comes out as BGZF, which tabix indexes.
            if (name.EndsWith(".gz")) Sh($"tabix -p vcf {name}");
        }

        [Fact]
        public void WritePloidyVcfFile_WritesAnIndexedRecordPerRegionBelowPloidyTwo()
        {
            var vcf = new Vcf(File("ploidy.vcf.gz"));
            // Samples are X1Y1, X2Y0 and X1Y0. PAR rows hold X+Y copies (1+1=2, 2+0=2, 1+0=1);
            // chr1 and chr2 get no rows because every sample has two copies there.
            _corrector.WritePloidyVcfFile(vcf, Samples(SexPloidyInfo.NormalMale, SexPloidyInfo.NormalFemale, new SexPloidyInfo(1, 0)), Genome);

            // Writing a .vcf.gz also creates its tabix index.
            Assert.True(vcf.TabixIndex.Exists);
            var lines = Sh("bgzip -dc ploidy.vcf.gz").TrimEnd('\n').Split('\n');
            Assert.Equal("#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\ts1\ts2\ts3", lines.Single(l => l.StartsWith("#CHROM")));
            // POS is the 0-based start; END the 1-based end. PARs get X+Y copies.
            Assert.Equal(new[]
            {
                "chrX\t0\t.\tN\t<CNV>\t.\tPASS\tEND=500\tCN\t2\t2\t1",
                "chrX\t500\t.\tN\t<CNV>\t.\tPASS\tEND=3500\tCN\t1\t2\t1",
                "chrX\t3500\t.\tN\t<CNV>\t.\tPASS\tEND=4000\tCN\t2\t2\t1",
                "chrY\t0\t.\tN\t<CNV>\t.\tPASS\tEND=500\tCN\t2\t2\t1",
                "chrY\t500\t.\tN\t<CNV>\t.\tPASS\tEND=3000\tCN\t1\t0\t0",
            }, lines.Where(l => !l.StartsWith("#")));
            // The query lands inside the non-PAR chrY row, which spans 500 to 3000, showing that
            // the index and the coordinates agree.
            Assert.StartsWith("chrY\t500\t", Sh("tabix ploidy.vcf.gz chrY:1000-1001"));
        }

        [Fact]
        public void PloidyHeaderLines_AreReadBackAsTheKaryotype()
        {
            var info = new SamplePloidyInfo { PredictedPloidy = SexPloidyInfo.NormalFemale };
            // The given suffix is appended to the header key, and the value is the karyotype
            // string.
            Assert.Equal(new[] { "##PredictedSexChromosomeKaryotype_s1=XX" }, _corrector.GetPloidyHeaderLines(info, "_s1"));
            System.IO.File.WriteAllText(Path.Combine(Dir, "in.vcf"), "##fileformat=VCFv4.1\n#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\nchr1\t5\t.\tA\tG\t.\tPASS\t.\n");
            Sh("bgzip in.vcf");

            // The returned Vcf carries the karyotype in its header;
            // GetSexChromosomeKaryotypeFromVcfHeader accepts either a file location or a path
            // string.
            var predicted = _corrector.UpdateVcfWithPloidy(info, Path.Combine(Dir, "in.vcf.gz"));
            Assert.Equal(SexPloidyInfo.NormalFemale, PloidyCorrector.GetSexChromosomeKaryotypeFromVcfHeader(predicted.VcfFile));
            // An expected (provided) karyotype wins over the predicted one.
            info.ProvidedPloidy = new SexPloidyInfo(2, 1);
            var provided = _corrector.UpdateVcfWithPloidy(info, Path.Combine(Dir, "in.vcf.gz"));
            Assert.Equal("XXY", PloidyCorrector.GetSexChromosomeKaryotypeFromVcfHeader(provided.VcfFile.FullName));
            // The original input has no karyotype line, so the result is null.
            Assert.Null(PloidyCorrector.GetSexChromosomeKaryotypeFromVcfHeader(File("in.vcf.gz")));

            PloidyCorrector.AddFilterToHeader(_tabix, new Vcf(File("in.vcf.gz")));
            // AddFilterToHeader writes its result to in.reheadered.vcf.gz.
            Assert.Contains("##FILTER=<ID=PLOIDY_CONFLICT,", Sh("bgzip -dc in.reheadered.vcf.gz"));

            // BED starts are 0-based: chrX 0–500 becomes 1..500 and 3500–4000 becomes 3501..4000;
            // keys list chromosomes in the order they appear in the file.
            var pars = PloidyCorrector.LoadParRegionsFromBed(new StringReader(ParBed + "\n"));
            Assert.Equal(new[] { (1, 500), (3501, 4000) }, pars["chrX"].Select(i => (i.OneBasedStart, i.OneBasedEnd)));
            Assert.Equal(new[] { "chrX", "chrY" }, pars.Keys);
        }
    }
}
