/*
 * Writes a small sample sheet whose Data section has PloidyX and PloidyY columns, parses it with
 * the basic sample-sheet parsers, and checks how SamplePloidyInfoProcessor turns each row into a
 * sex-ploidy value keyed by sample, covering blanks, -1, padded numbers and invalid combinations.
 */
using System;
using System.IO;
using System.Linq;
using Belvador.Framework.Settings;
using Ralnedex.Common.FileSystem;
using Ralnedex.SecondaryAnalysis.VariantCalling;
using SampleSettingsProcessing.DataTypes;
using Xunit;

namespace Belvador.Tests
{
    public class SamplePloidyInfoProcessorTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the file, so Dispose has a file to delete.
        /// </summary>
        private readonly string _sheet = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_sheet);
        }

        private SamplePloidyInfoProcessor Processor(string data)
        {
            File.WriteAllText(_sheet, "[Header]\nInvestigator Name,Me\n[Data]\nSample_ID,Sample_Name,PloidyX,PloidyY\n" + data);
            SampleSheetParser.CreateBasicSampleSheetParsers(new FileLocation(_sheet), out var sections, out var settings, out var sampleData);
            return new SamplePloidyInfoProcessor(sampleData);
        }

        [Fact]
        public void GetSamplePloidyInfos_ReadsThePloidyColumnsOfTheSampleSheet()
        {
            // Both columns blank or both -1 give null; spaces around numbers are accepted; 1,2
            // gives XYY.
            var ploidies = Processor("S1,A,,\nS2,B,-1,-1\nS3,C, 2 ,0\nS4,D,1,2\n").GetSamplePloidyInfos();
            Assert.Equal(new[] { "S1", "S2", "S3", "S4" }, ploidies.Keys.Select(s => s.Id));
            Assert.Equal(new[] { null, null, SexPloidyInfo.NormalFemale, new SexPloidyInfo(1, 2) }, ploidies.Values);
            Assert.Equal("XYY", ploidies.Values.Last().ToKaryotype);

            // One column set with the other blank throws and names the sample; -2 throws as well;
            // the SexPloidyInfo constructor rejects a negative count on its own.
            Assert.Contains("'S2'", Assert.Throws<ArgumentException>(() => Processor("S1,A,2,0\nS2,B,1,\n").GetSamplePloidyInfos()).Message);
            Assert.Throws<ArgumentException>(() => Processor("S1,A,-2,0\n").GetSamplePloidyInfos());
            Assert.Throws<ArgumentOutOfRangeException>(() => new SexPloidyInfo(1, -1));
        }
    }
}
