/*
 * Checks how setting values are resolved from a ProgrammaticSettingsBuilder, from a parsed sample
 * sheet, and through SettingsExcluder. The static properties build Setting descriptors with names,
 * keys, defaults and optional checks. Each test writes its sheet into a per-instance temp folder
 * that Dispose deletes and parses it with SampleSheetParser. The assertions fix which source wins
 * among explicit values, WithDefault layers, declared defaults and overrides, and when HasSetting
 * reports a value.
 */
using System;
using System.IO;
using System.Linq;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.Settings;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class SettingsTests : IDisposable
    {
        public enum Aligners { Mem, Aln }

        // Shaped like the settings of BwaFactory, Macs2Factory and VcfReheaderUtilityFactory (part 001).
        private static Setting<Aligners> BwaAligner => SampleSettings.CreateSetting(nameof(BwaAligner), "aligner", Aligners.Mem, null, null);
        private static Setting<int> ClippingPenalty => SampleSettings.CreateSetting(nameof(ClippingPenalty), "-L", 5, null, null);
        private static Setting<int> QualityTrimming => SampleSettings.CreateSetting(nameof(QualityTrimming), "-q", 15, null, null);
        private static Setting<bool> Broad => SampleSettings.CreateSetting(nameof(Broad), "broad", false);
        /// <summary>
        /// Accepts auto, all or digits only; an empty string also passes, because All is true over
        /// no characters. The sheet's ALL comes back as all, so the lowercasing applies before a
        /// check that would reject ALL.
        /// </summary>
        private static Setting<string> KeepDup => SampleSettings.CreateSetting(nameof(KeepDup), "keep dup", "auto",
            s => (s == "auto" || s == "all") || s.All(c => char.IsDigit(c)), s => s.ToLowerInvariant());
        /// <summary>
        /// No default is given, so GetSetting throws unless a value or WithDefault supplies one.
        /// </summary>
        private static Setting<string> ExtraVcfHeader => SampleSettings.CreateSetting<string>("ExtraVcfHeader", "extra header");

        /// <summary>
        /// Trailing empty cells, the spaced name Bwa Aligner, lowercase aln, the padded 2 and S2's
        /// empty PloidyX each exercise a parsing rule; [Reads] is the section named by the
        /// unused-section warning.
        /// </summary>
        private const string Sheet =
            "[Header]\nInvestigator Name,Me,,\n\n" +
            "[Settings],,,\nClippingPenalty,9,,\nBroad,TRUE\nBwa Aligner,aln\nKeepDup,ALL\n" +
            "[Data]\nSample_ID,Sample_Name,PloidyX\nS1,Alpha, 2 \nS2,Beta,\n" +
            "[Reads]\n151\n";

        private readonly string _dir = Directory.CreateTempSubdirectory("settings").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private IFileLocation WriteSheet(string text)
        {
            var file = new FileLocation(Path.Combine(_dir, "SampleSheet.csv"));
            File.WriteAllText(file.FullName, text);
            return file;
        }

        [Fact]
        public void ProgrammaticSettings_ExplicitValueWinsAndDefaultsFillIn()
        {
            var builder = new ProgrammaticSettingsBuilder().WithSetting(ClippingPenalty, 9);
            var settings = builder.ToSettings();
            // Changing the builder after ToSettings leaves settings untouched, so ClippingPenalty
            // still reads 9 below.
            builder.WithSetting(ClippingPenalty, 1).WithSetting(QualityTrimming, 2);
            Assert.Equal(9, settings.GetSetting(ClippingPenalty));
            Assert.True(settings.HasSetting(ClippingPenalty));
            // A declared default is returned but not reported by HasSetting.
            Assert.Equal(15, settings.GetSetting(QualityTrimming));
            Assert.False(settings.HasSetting(QualityTrimming));
            Assert.Throws<SettingNotFoundException<string>>(() => settings.GetSetting(ExtraVcfHeader));
            // A null default counts as no default.
            var header = Setting<string>.Create("Header", "Key", "d", null, null, s => s);
            Assert.Throws<SettingNotFoundException<string>>(() => settings.GetSetting(header));

            // Layering trace: ClippingPenalty keeps its explicit 9 over 7, ExtraVcfHeader had
            // nothing and takes ##x=1, and QualityTrimming's declared 15 gives way to 20.
            var layered = settings.WithDefault(ClippingPenalty, 7).WithDefault(ExtraVcfHeader, "##x=1").WithDefault(QualityTrimming, 20);
            Assert.Equal(9, layered.GetSetting(ClippingPenalty));
            Assert.Equal("##x=1", layered.GetSetting(ExtraVcfHeader));
            Assert.True(layered.HasSetting(ExtraVcfHeader));
            Assert.Equal(20, layered.GetSetting(QualityTrimming));
        }

        [Fact]
        public void CreateBasicSampleSheetParsers_GivesSectionsTypedSettingsAndData()
        {
            var file = WriteSheet(Sheet);
            SampleSheetParser.CreateBasicSampleSheetParsers(file, out var sections, out var settings, out var data);

            // Non-setting sections come back as raw rows with empty cells kept; an absent section
            // gives null.
            Assert.Equal(new[] { "Investigator Name", "Me", "", "" }, sections.GetSection("Header").Single());
            Assert.Null(sections.GetSection("Manifests"));

            Assert.Equal(9, settings.GetSetting(ClippingPenalty));
            Assert.True(settings.GetSetting(Broad));
            Assert.Equal(Aligners.Aln, settings.GetSetting(BwaAligner));
            Assert.Equal("all", settings.GetSetting(KeepDup));
            Assert.Equal(15, settings.GetSetting(QualityTrimming));
            // Unlike programmatic settings, sheet settings report HasSetting for QualityTrimming,
            // though the sheet never names it and the value is the declared 15.
            Assert.True(settings.HasSetting(QualityTrimming));
            Assert.False(settings.HasSetting(ExtraVcfHeader));
            Assert.Throws<SettingNotFoundException<string>>(() => settings.GetSetting(ExtraVcfHeader));
            // The parser adds the sheet's own path as a setting.
            Assert.Equal(file.FullName, settings.GetSetting(SampleSheetParser.Settings.SampleSheetPath).FullName);

            var ploidyX = SampleSettings.CreateColumn<string>("PloidyX", "x");
            var ploidyY = SampleSettings.CreateColumn<string>("PloidyY", "y");
            var values = data.GetData(ploidyX);
            Assert.Equal(new[] { "S1", "S2" }, values.Keys.Select(s => s.Id));
            Assert.Equal(new[] { "Alpha", "Beta" }, values.Keys.Select(s => s.Name));
            // Number counts samples from 1 in row order.
            Assert.Equal(new[] { 1, 2 }, values.Keys.Select(s => s.Number));
            // The padded 2 comes back trimmed, and S2's empty cell comes back as null.
            Assert.Equal(new[] { "2", null }, values.Values);
            Assert.True(data.HasData(ploidyX));
            Assert.False(data.HasData(ploidyY));
            // A column absent from [Data] still yields one null entry per sample.
            Assert.Equal(new string[] { null, null }, data.GetData(ploidyY).Values);
        }

        [Fact]
        public void SampleSheet_IdHeaderSettingRepeatedRowsAndRefusedValues()
        {
            // SampleIdHeader makes Id the sample column; S1 appears on two rows and S3 has an
            // empty Lane.
            var file = WriteSheet("[Settings]\nSampleIdHeader,Id\nKeepDup,x1\nClippingPenalty,high\n" +
                                  "[Data]\nId,Lane\nS1,1\nS1,2\nS2,3\nS3,\n");
            SampleSheetParser.CreateBasicSampleSheetParsers(file, out var sections, out var settings, out var data);

            var lanes = data.GetData(SampleSettings.CreateColumnAllowMultipleValues<int>("Lane", "lanes"));
            Assert.Equal(new[] { "S1", "S2", "S3" }, data.GetSampleInfos().Keys.Select(s => s.Id));
            // S1's two rows give lanes 1 and 2, and S3's empty cell reads as 0 for an int column.
            Assert.Equal(new[] { 1, 2 }, lanes[new SampleInfo("S1", null)]);
            Assert.Equal(new[] { 0 }, lanes[new SampleInfo("S3", null)]);
            // Reading Lane as a single-value column with check l < 3 throws; S2's lane 3 does not
            // meet that check.
            Assert.Throws<RalnedexException>(() => data.GetData(SampleSettings.CreateColumn<int>("Lane", "lane", l => l < 3)));

            // Parsing succeeded with x1 and high; the bad values throw only on GetSetting, and the
            // message names the setting.
            Assert.Contains("KeepDup", Assert.Throws<RalnedexException>(() => settings.GetSetting(KeepDup)).Message);
            Assert.Contains("ClippingPenalty", Assert.Throws<RalnedexException>(() => settings.GetSetting(ClippingPenalty)).Message);
        }

        [Fact]
        public void RunWithSampleSheet_OverridesWinAndUnusedSectionsAreWarned()
        {
            var file = WriteSheet(Sheet);
            var log = new StringWriter();
            var overrides = new ProgrammaticSettingsBuilder().WithSetting(ClippingPenalty, 3).ToSettings();
            SampleSet<SampleInfo> samples = null;
            SampleSheetParser.RunWithSampleSheet(new TextWriterLogger(log), new DirectoryLocation(_dir), file, overrides,
                (sections, settings, data) =>
                {
                    // The override's 3 beats the sheet's 9, while sheet-only values such as Broad
                    // still show through.
                    Assert.Equal(3, settings.GetSetting(ClippingPenalty));
                    Assert.True(settings.GetSetting(Broad));
                    Assert.Equal(file.FullName, settings.GetSetting(SampleSheetParser.Settings.SampleSheetPath).FullName);
                    samples = data.GetSampleInfos();
                });

            Assert.Equal(2, samples.Count);
            // Header, Settings and Data are consumed, so the only log line is the warning for
            // [Reads].
            Assert.Equal(new[] { "WARN Unused section [Reads]." }, log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void SettingsExcluder_ExcludedSectionGivesDefaultOrThrows()
        {
            var other = Setting<int>.Create("Other", "Count", "d");
            var inner = new ProgrammaticSettingsBuilder().WithSetting(ClippingPenalty, 9).WithSetting(ExtraVcfHeader, "h")
                .WithSetting(other, 4).ToSettings();
            // SettingsExcluder is reached by reflection and built from the inner settings plus the
            // section names to exclude.
            var type = typeof(ISettings).Assembly.GetType("Belvador.Framework.Settings.SettingsExcluder");
            var excluder = (ISettings)Activator.CreateInstance(type, inner, new[] { "settings" });

            // Excluding settings hides the values of the SampleSettings descriptors:
            // ClippingPenalty falls back to its default 5 without HasSetting, ExtraVcfHeader has
            // no default and throws, and other, made with Setting<int>.Create, keeps 4.
            Assert.Equal(5, excluder.GetSetting(ClippingPenalty));
            Assert.False(excluder.HasSetting(ClippingPenalty));
            Assert.Throws<SettingNotFoundException<string>>(() => excluder.GetSetting(ExtraVcfHeader));
            Assert.Equal(4, excluder.GetSetting(other));
            Assert.True(excluder.HasSetting(other));
        }
    }
}
