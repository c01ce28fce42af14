/*
 * Abstract base for per-locus analysis settings: the locus ID, female and male copy numbers, and
 * three thresholds. The protected constructor sets all of them except UnalignedThreshold, which
 * keeps its initial value of 0.1 unless a subclass overwrites it afterwards.
 */
namespace Belvador.Manifests.ForenSeqManifest
{
    public abstract class TertiaryLocusInfo
    {
        public const double DefaultUnalignedThreshold = 0.1;
        public string LocusID;

        public uint CopyNumberFemale;
        public uint CopyNumberMale;

        public double InterpretationThreshold;
        public double AnalyticalThreshold;
        public double UnalignedThreshold = DefaultUnalignedThreshold;

        protected TertiaryLocusInfo() { }
        protected TertiaryLocusInfo(string locusID, uint copyNumberFemale,uint copyNumberMale, double interpretationThreshold, double analyticalThreshold)
        {
            this.LocusID = locusID;
            this.CopyNumberFemale = copyNumberFemale;
            this.CopyNumberMale = copyNumberMale;
            this.AnalyticalThreshold = analyticalThreshold;
            this.InterpretationThreshold = interpretationThreshold;
        }
    }
}
