/*
 * Reads the per-sample PloidyX and PloidyY setting columns as text, parses each into an optional
 * integer, and pairs them into one SexPloidyInfo per sample. A null entry or -1 counts as unknown.
 * A sample with both values unknown maps to null. One known value with one unknown, text that is
 * not an integer, or a value below -1 raises an ArgumentException naming the sample.
 */
using System;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Settings;
using Ralnedex.SecondaryAnalysis.VariantCalling;

namespace SampleSettingsProcessing.DataTypes
{
    public class SamplePloidyInfoProcessor
    {
        private readonly Belvador.Framework.Settings.IData _data;
        private const string AcceptablePloidies = "PloidyX and PloidyY must be left blank or (-1,-1) for unknown, or (N,M) where N and M are from the set {0,1,2,3..}";

        /// <summary>
        /// The true flag makes any call to this constructor a compile error, so callers must use
        /// the IData overload.
        /// </summary>
        [Obsolete("Pass in IData", true)]
        public SamplePloidyInfoProcessor(ISampleSettings settings)
        {
            _data = settings;
        }

        public SamplePloidyInfoProcessor(Belvador.Framework.Settings.IData settings)
        {
            _data = settings;
        }

        public SampleSet<SexPloidyInfo> GetSamplePloidyInfos()
        {
            var samplePloidyXs = GetPloidyColumn("PloidyX");
            var samplePloidyYs = GetPloidyColumn("PloidyY");

            // Example: X "1" with Y "-1" parses to 1 and null, so this throws. X null with Y "-1"
            // yields null for that sample.
            return samplePloidyXs.Join(samplePloidyYs, (sampleInfo, samplePloidyX, samplePloidyY) =>
            {
                if (!samplePloidyX.HasValue && !samplePloidyY.HasValue)
                {
                    return null;
                }
                if (!samplePloidyX.HasValue || !samplePloidyY.HasValue)
                {
                    throw GetInvalidPloidyException(sampleInfo.Id);
                }
                return new SexPloidyInfo(samplePloidyX.Value, samplePloidyY.Value);
            });
        }

        private static ArgumentException GetInvalidPloidyException(string sampleId)
        {
            return new ArgumentException($"Error: Invalid ploidy setting for sample '{sampleId}'. {AcceptablePloidies}");
        }

        private SampleSet<int?> GetPloidyColumn(string ploidyColumn)
        {
            var column = SampleSettings.CreateColumn<string>(ploidyColumn, $"The sample's {ploidyColumn} (blank or -1: unknown)");
            // The sample id goes along with each value so that a parse error names the offending
            // sample.
            return _data.GetData(column).SelectData((info, ploidy) => ParsePloidy(ploidy, info.Id));
        }

        private static int? ParsePloidy(string trimmedString, string sampleId)
        {
            if (trimmedString == null)
            {
                return null;
            }
            int outputValue;
            // ReSharper disable once InvertIf
            if (!int.TryParse(trimmedString, out outputValue) || outputValue < -1)
            {
                throw GetInvalidPloidyException(sampleId);
            }
            // -1 becomes null, so an explicit -1 is treated the same as a missing value.
            return outputValue == -1 ? (int?)null : outputValue;
        }
    }
}
