/*
 * Reads a comma-delimited sample sheet into named sections of trimmed token lines and feeds them
 * through settings and data construction to a caller callback. RunWithSampleSheet nests the steps:
 * parse the sections, build settings from them, add the sheet path as a default, build the data,
 * then invoke the callback. After the callback returns, any section it never requested is logged
 * as a warning. CreateBasicSampleSheetParsers builds the same three objects without logging or
 * unused-section tracking.
 */
using Ralnedex.Common.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.Parsing;
using Belvador.Framework.Logging;

namespace Belvador.Framework.Settings
{
    public class SampleSheetParser
	{
        /// <summary>
        /// Sections named here, in any letter case, are never reported as unused.
        /// </summary>
        internal static readonly HashSet<string> IgnoreSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {"Header"};

        public static void RunWithSampleSheet(ILogger logger, IDirectoryLocation analysisFolder, IFileLocation sampleSheet, 
            ISettings settingsOverrides, Action<ISections, ISettings, IData> function)
        {
            RunWithSampleSheetSections(logger, sampleSheet, getSection =>
                SettingsFactory.RunWithSettings(logger, analysisFolder, settingsOverrides, getSection, settings =>
                {
                    // The path default is added before data construction, so both the data
                    // processor and the callback see it.
                    settings = SetSampleSheetPathSetting(settings, sampleSheet);
                    DataProcessorFactory.RunWithData(logger, settings, getSection,
                        data => function(getSection, settings, data));
                }));
        }

        //A version of Run that doesn't require a logger or settings. Typically this is used for testing.
        public static void CreateBasicSampleSheetParsers(IFileLocation sampleSheet, out ISections sections,
            out ISettings settings, out IData data)
        {
            var sectionLines = ParseSections(sampleSheet);
            // A missing section yields null instead of throwing.
            sections = new SectionsDelegateWrapper(name => sectionLines.GetValueOrDefault(name, null));
            settings = SettingsFactory.CreateBasicSettings(sections);
            settings = SetSampleSheetPathSetting(settings, sampleSheet);
            var dataProcessorFactory = new DataProcessorFactory(
                settings.GetSetting(DataProcessorFactory.SampleIdHeader),
                settings.GetSetting(DataProcessorFactory.SampleNameHeader));
            data = dataProcessorFactory.CreateBasicData(sections);
        }

	    private static ISettings SetSampleSheetPathSetting(ISettings settings, IFileLocation sampleSheet)
	    {
	        return settings.WithDefault(Settings.SampleSheetPath, sampleSheet);
	    }

        public static class Settings
        {
            /// <summary>
            /// Expression-bodied, so each access creates a new Setting object.
            /// </summary>
            public static Setting<IFileLocation> SampleSheetPath => Setting<IFileLocation>.Create("DoNotSetThese", "SampleSheetPath",
                "Path to the sample sheet. Set by Belvador.Framework.Settings.SampleSheetParser. If you do not use SampleSheetParser, this setting will not be set.");
        }

        internal static void RunWithSampleSheetSections(ILogger logger, IFileLocation sampleSheet, Action<ISections> function)
        {
	        var sections = ParseSections(sampleSheet);
            // Only section names outside IgnoreSections are tracked, and each is expected to be
            // requested through the wrapper below before CheckForUnusedEntries runs.
            var sectionTracker = new UsedEntryTracker<string>(
                sections.Keys.Where(key => !IgnoreSections.Contains(key)),
                section => logger.Warn($"Unused section [{section}]."),
                IgnoreCharactersComparer.WordCaseComparer);
            function(new SectionsDelegateWrapper(sectionName =>
                {
                    // Tracking happens before the lookup, so a request also counts for names
                    // absent from the sheet; the lookup itself is an exact-key match on the parsed
                    // dictionary.
                    sectionTracker.TrackEntry(sectionName);
                    return sections.TryGetValue(sectionName, out var value) ? value : null;
                })
            );
            sectionTracker.CheckForUnusedEntries();
        }

	    internal static Dictionary<string, List<string[]>> ParseSections(IFileLocation sampleSheet)
	    {
	        using (var reader = new StreamReader(sampleSheet.OpenRead()))
	            return ParseSections(reader);
	    }

        internal static Dictionary<string, List<string[]>> ParseSections(TextReader reader)
        {
            // Each token is trimmed and lines whose tokens are all blank are dropped; for example,
            // the line " a , ,b" becomes ["a","","b"], while ",, " disappears.
            return RalnedexFileParser.ParseSections(DelimitedReader.CreateCommaDelimitedReader().EnumerateTokenizedLines(reader))
                .ToDictionary(kvp => kvp.Key, kvp => 
                    kvp.Value.Select(line => line.Select(token => token.Trim()).ToArray()).Where(line => !line.All(string.IsNullOrWhiteSpace)).ToList());
        }
    }
}
