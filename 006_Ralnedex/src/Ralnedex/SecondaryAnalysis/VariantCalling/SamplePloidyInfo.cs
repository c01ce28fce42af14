using System.Collections.Generic;
using Belvador.SequencingFiles;

namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
    /// <summary>
    /// Stores ploidy information for a given sample. The interpretation
    /// of the SexPloidyInfo values and their uses is different dependent
    /// on what flags are set on the object, for example is <see cref="IsPloidyProvided"/>
    /// then the values provided by the user and will be used in the ploidy correction
    /// tools.
    /// </summary>
    public class SamplePloidyInfo
    {
        /// <summary>
        /// Supplied by user
        /// </summary>
        public SexPloidyInfo ProvidedPloidy;

        /// <summary>
        /// Predicted by examining coverage of sex chromosomes
        /// </summary>
        public SexPloidyInfo PredictedPloidy;

        /// <summary>
        /// Use the Provided sex ploidy information, unless it isn't available, in which case
        /// use the predicted sex ploidy information (or none if none of this information is available)
        /// </summary>
        public SexPloidyInfo ProvidedOrPredictedPloidy => this.ProvidedPloidy ?? this.PredictedPloidy;

        /// <summary>
        /// True only when the user supplied a ploidy.
        /// </summary>
        public bool IsPloidyProvided => this.ProvidedPloidy != null;

        /// <summary>
        /// True once a ploidy has been stored in PredictedPloidy, by estimation or otherwise.
        /// </summary>
        public bool IsPloidyPredicted => this.PredictedPloidy != null;

        /// <summary>
        /// Denotes whether  ploidy values are available. This is true if
        /// one of Ploidy or PredictedPloidy are set, and is therefore the logical
        /// union of <see cref="IsPloidyProvided" /> and <see cref="IsPloidyPredicted" />
        /// </summary>
        public bool IsPloidyAvailable => this.ProvidedOrPredictedPloidy != null;

        /// <summary>
        /// The result is never null despite bool?. With no ploidy, the null comparison yields
        /// false. The provided ploidy takes precedence over the predicted one.
        /// </summary>
        public bool? IsXYMale => ProvidedOrPredictedPloidy?.PloidyX == 1 && ProvidedOrPredictedPloidy?.PloidyY == 1;

        /// <summary>
        /// This is false, not null, when no ploidy is available. XXY or X0 samples are neither
        /// XXFemale nor XYMale.
        /// </summary>
        public bool? IsXXFemale => ProvidedOrPredictedPloidy?.PloidyX == 2 && ProvidedOrPredictedPloidy?.PloidyY == 0;

        public int? ProvidedPloidyX => ProvidedPloidy?.PloidyX;
        public int? ProvidedPloidyY => ProvidedPloidy?.PloidyY;
        public int? PredictedPloidyX => PredictedPloidy?.PloidyX;
        public int? PredictedPloidyY => PredictedPloidy?.PloidyY;
        /// <summary>
        /// Denotes whether a ploidy correction should be performed. Currently this will return
        /// true only if ploidy values exist.
        /// </summary>
        public bool IsCorrectionNeeded(GenomeMetadata genomeMetadata)
        {
            // The genome argument is not consulted. Any provided or predicted ploidy means
            // correction is needed.
            return this.IsPloidyAvailable;
        }

        /// <summary>
        /// Returns an empty map when no ploidy is known, and otherwise returns only the X and Y
        /// entries.
        /// </summary>
        public Dictionary<string, int> GetChromosomePloidySettings(GenomeMetadata genomeMetadata)
        {
            // NOTE! - We explicitly cannot support mito correction because variants may appear only in a subset of mitochondrial
            // genomes resulting in frequencies > 0% but < 100% which are impossible to resolve using this method.
            if (!IsPloidyAvailable) return new Dictionary<string, int>();
            return ProvidedOrPredictedPloidy.GetChromosomePloidySettings(genomeMetadata);
        }
    }
}
