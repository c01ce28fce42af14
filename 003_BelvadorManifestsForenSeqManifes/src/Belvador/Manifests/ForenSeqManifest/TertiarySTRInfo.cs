/*
 * Per-locus analysis settings for an STR, adding a stutter threshold, an optional expected
 * genotype and a genotype threshold to the base fields. Each of the three constructors calls the
 * base constructor and then Initialize. They differ in how many values come from the class
 * defaults, and the shortest one uses every default.
 */
namespace Belvador.Manifests.ForenSeqManifest
{
    public class TertiarySTRInfo : TertiaryLocusInfo
    {
        public const double DefaultInterpretationThreshold = 0.045;
        public const double DefaultAnalyticalThreshold = 0.015;
        public const double DefaultStutterThreshold = 0.2;
        public const double DefaultGenotypeThreshold = 0.6;

        public double StutterThreshold { get; set; }
        /// <summary>
        /// Stays null unless the nine-argument constructor supplies a value.
        /// </summary>
        public string ExpectedGenotype = null;
        public double GenotypeThreshold = DefaultGenotypeThreshold;


        public TertiarySTRInfo(string locusID, uint copyNumberFemale,uint copyNumberMale, double interpretationThreshold, double analyticalThreshold, double unalignedThreshold, double stutterThreshold, string expectedGenotype, double genotypeThreshold) :
            base(locusID, copyNumberFemale, copyNumberMale, interpretationThreshold, analyticalThreshold)
        {
            Initialize(unalignedThreshold, stutterThreshold, expectedGenotype, genotypeThreshold);
        }

        public TertiarySTRInfo(string locusID, uint copyNumberFemale, uint copyNumberMale, double interpretationThreshold, double analyticalThreshold, double unalignedThreshold, double stutterThreshold) :
            base(locusID, copyNumberFemale, copyNumberMale, interpretationThreshold, analyticalThreshold)
        {
            Initialize( unalignedThreshold, stutterThreshold, null, DefaultGenotypeThreshold );
        }

        public TertiarySTRInfo(string locusID, uint copyNumberFemale, uint copyNumberMale) :
            base(locusID, copyNumberFemale, copyNumberMale, DefaultInterpretationThreshold, DefaultAnalyticalThreshold)
        {
            // Relies on the optional parameters of Initialize, which set ExpectedGenotype to null
            // and GenotypeThreshold to 0.6.
            Initialize( DefaultUnalignedThreshold, DefaultStutterThreshold); 
        }

        /// <summary>
        /// Overwrites all four fields, including the field initializers and the base
        /// UnalignedThreshold. Because every constructor ends here, the values set in Initialize
        /// are the ones an instance starts with.
        /// </summary>
        private void Initialize( double unalignedThreshold, double stutterThreshold, string expectedGenotype = null, double genotypeThreshold = DefaultGenotypeThreshold )
        {
            UnalignedThreshold = unalignedThreshold;
            StutterThreshold = stutterThreshold;
            ExpectedGenotype = expectedGenotype;
            GenotypeThreshold = genotypeThreshold;
        }
    }
}
