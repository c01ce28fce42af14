using System;
using Belvador.Framework.Logging;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Creates the per-sample data of a sample sheet. The [Data] columns that hold the sample ID and
    /// name are settings.
    /// </summary>
    internal class DataProcessorFactory
    {
        public static Setting<string> SampleIdHeader => SampleSettings.CreateSetting(nameof(SampleIdHeader),
            "The [Data] column holding the sample ID", "Sample_ID");

        public static Setting<string> SampleNameHeader => SampleSettings.CreateSetting(nameof(SampleNameHeader),
            "The [Data] column holding the sample name", "Sample_Name");

        private readonly string _sampleIdHeader;
        private readonly string _sampleNameHeader;

        public DataProcessorFactory(string sampleIdHeader, string sampleNameHeader)
        {
            _sampleIdHeader = sampleIdHeader;
            _sampleNameHeader = sampleNameHeader;
        }

        public IData CreateBasicData(ISections sections)
        {
            return new SampleSheetData(sections, _sampleIdHeader, _sampleNameHeader);
        }

        /// <summary>
        /// Calls the function with the data of the sections, its ID and name columns taken from the
        /// settings.
        /// </summary>
        public static void RunWithData(ILogger logger, ISettings settings, ISections sections, Action<IData> function)
        {
            var factory = new DataProcessorFactory(settings.GetSetting(SampleIdHeader), settings.GetSetting(SampleNameHeader));
            function(factory.CreateBasicData(sections));
        }
    }
}
