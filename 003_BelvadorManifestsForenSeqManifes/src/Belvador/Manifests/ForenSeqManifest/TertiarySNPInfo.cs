/*
 * Per-locus analysis settings for a SNP, adding a locus type flag set to the base copy numbers and
 * thresholds. Both public constructors call the base constructor and then Initialize. The shorter
 * one supplies the class defaults of 0.045 and 0.015, and passes the inherited UnalignedThreshold
 * back in, so that threshold stays at 0.1. The private parameterless constructor blocks default
 * construction from outside the class.
 */
using System;

namespace Belvador.Manifests.ForenSeqManifest
{
    public class TertiarySNPInfo : TertiaryLocusInfo
    {
        public const double DefaultInterpretationThreshold = 0.045;
        public const double DefaultAnalyticalThreshold = 0.015;

        [Flags]
        public enum SNPLocusType
        {
            /// <summary>
            /// These are bit flags, so a locus can carry several types at once: Ancestry |
            /// Phenotype is 0x05.
            /// </summary>
            None = 0x00,
            Ancestry = 0x01,
            Identity = 0x02,
            Phenotype = 0x04
        }

        public SNPLocusType LocusType { get; set; }

        private TertiarySNPInfo() { }
        
        public TertiarySNPInfo(string locusID, uint copyNumberFemale,uint copyNumberMale, SNPLocusType locusType, double interpretationThreshold, double analyticalThreshold, double unalignedThreshold) :
            base(locusID, copyNumberFemale,copyNumberMale, interpretationThreshold, analyticalThreshold)
        {
            Initialize( locusType, unalignedThreshold);
        }

        public TertiarySNPInfo(string locusID, uint copyNumberFemale,uint copyNumberMale, SNPLocusType locusType) :
            base(locusID, copyNumberFemale,copyNumberMale, DefaultInterpretationThreshold, DefaultAnalyticalThreshold)
        {
            Initialize( locusType, UnalignedThreshold);
        }

        private void Initialize( SNPLocusType locusType, double unalignedThreshold)
        {
            LocusType = locusType;
            UnalignedThreshold = unalignedThreshold;
        }
    }
}
