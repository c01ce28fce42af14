using System;
using Belvador.Framework.Logging;
using Ralnedex.Common.FileSystem;

namespace Belvador.Framework.Settings
{
    internal static class SettingsFactory
    {
        /// <summary>
        /// Settings that hold no values: each setting gives its default or throws
        /// SettingNotFoundException.
        /// </summary>
        public static ISettings CreateDefaultSettings()
        {
            return new SectionSettings(new SectionsDelegateWrapper(sectionName => null));
        }

        /// <summary>
        /// Settings read from the sections; the section lines are read on each lookup.
        /// </summary>
        public static ISettings CreateBasicSettings(ISections sections)
        {
            return new SectionSettings(sections);
        }

        /// <summary>
        /// Calls the function with settings read from the sections, with the overrides (if any)
        /// winning over the sheet.
        /// </summary>
        public static void RunWithSettings(ILogger logger, IDirectoryLocation analysisFolder, ISettings settingsOverrides,
            ISections sections, Action<ISettings> function)
        {
            var settings = CreateBasicSettings(sections);
            function(settingsOverrides == null ? settings : new NestedSettingsProcessor(settingsOverrides, settings));
        }
    }
}
