/*
 * Checks two sex-ploidy estimators on BAMs from PloidyTest whose chrX and chrY depths are chosen
 * per call. The whole-genome estimator runs samtools through the shared commands; the enrichment
 * estimator counts reads on manifest targets. Estimate passes each call a fresh SamplePloidyInfo
 * and an empty interval map and returns that same info, since the estimator fills it in place
 * rather than returning a value.
 */
using System.Collections.Generic;
using System.IO;
using Belvador.Framework.DataTypes;
using Belvador.Manifests.NexteraManifest;
using Belvador.SequencingFiles;
using Ralnedex.Common;
using Ralnedex.SecondaryAnalysis.VariantCalling;
using Xunit;

namespace Belvador.Tests
{
    public class PloidyEstimatorTests : PloidyTest
    {
        private SamplePloidyInfo Estimate(IPloidyEstimator estimator, Bam bam)
        {
            var info = new SamplePloidyInfo();
            estimator.EstimatePloidyFromBam(Folder("work"), bam.BamFile.FullName, info, Genome, new Dictionary<string, List<Interval>>());
            return info;
        }

        [Fact]
        public void PloidyEstimator_PredictsFromMedianDepthsOfGetChromDepth()
        {
            var estimator = new PloidyEstimator(Logger, WorkDoer, "samtools", false, Commands);

            Assert.Equal(SexPloidyInfo.NormalMale, Estimate(estimator, SampleBam("male", 1, 1)).PredictedPloidy);
            Assert.Equal(SexPloidyInfo.NormalFemale, Estimate(estimator, SampleBam("female", 2, 0)).PredictedPloidy);
            // Half the X depth and no Y: neither range fits.
            Assert.False(Estimate(estimator, SampleBam("x0", 1, 0)).IsPloidyPredicted);
            // A failed estimate leaves IsPloidyPredicted false and logs this warning instead of
            // throwing.
            Assert.Contains("WARN No ploidy correction will be performed. Unable to estimate sample sex", Log.ToString());
            // The depth file is removed once read.
            Assert.Empty(Directory.GetFiles(Path.Combine(Dir, "work")));
        }

        [Fact]
        public void EnrichmentPloidyEstimator_ComparesOnTargetReadsOnChrYWithTheAutosomes()
        {
            // Targets: two overlapping ones on chr1 that together cover 101..1500, one on chr2,
            // and one each on chrX and chrY.
            System.IO.File.WriteAllText(Path.Combine(Dir, "manifest.txt"),
                "[Header]\nManifest Version\t1\n[Regions]\nName\tChromosome\tStart\tEnd\tNotes\n" +
                "a\tchr1\t101\t1000\t\nb\tchr1\t801\t1500\t\nc\tchr2\t2001\t2500\t\nx\tchrX\t101\t1000\t\ny\tchrY\t1001\t2000\t\n");
            var estimator = new EnrichmentPloidyEstimator(Logger, new NexteraManifest(Path.Combine(Dir, "manifest.txt")));

            Assert.Equal(SexPloidyInfo.NormalMale, Estimate(estimator, SampleBam("male", 1, 1)).PredictedPloidy);
            var female = SampleBam("female", 2, 0);
            Assert.Equal(SexPloidyInfo.NormalFemale, Estimate(estimator, female).PredictedPloidy);

            // Reads the per-chromosome counts directly; the female BAM has no chrY reads, so its
            // count is zero.
            var coverage = estimator.GetCoverageByChromsome(Folder("work"), female.BamFile.FullName, Genome);
            // Reads of 50 bases starting every 25 bases from 1: those starting 76..1500 overlap chr1 101..1500.
            Assert.Equal(57, coverage["chr1"].SampledReads);
            Assert.Equal(0, coverage["chrY"].SampledReads);

            System.IO.File.Delete(female.BamFile.FullName + ".bai");
            // With the BAM index removed, the enrichment estimate throws RalnedexException.
            Assert.Throws<RalnedexException>(() => Estimate(estimator, female));
        }
    }
}
