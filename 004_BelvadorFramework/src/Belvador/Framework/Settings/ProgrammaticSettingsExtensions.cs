/*
 * Layers one programmatic value over existing settings by putting it in a single-entry
 * ProgrammaticSettings and passing that to NestedSettingsProcessor as the second argument, after
 * the original settings.
 */
using System;

namespace Belvador.Framework.Settings
{
    public static class ProgrammaticSettingsExtensions
    {
        public static ISettings WithDefault<T>(this ISettings settings, Setting<T> setting, T value)
        {
            return new NestedSettingsProcessor(settings, new ProgrammaticSettingsBuilder().WithSetting(setting, value).ToSettings());
        }

        /// <summary>
        /// Builds exactly the same object as WithDefault.
        /// </summary>
        [Obsolete("Use WithDefault")]
        public static ISettings WithSetting<T>(this ISettings settings, Setting<T> setting, T value)
        {
            return new NestedSettingsProcessor(settings, new ProgrammaticSettingsBuilder().WithSetting(setting, value).ToSettings());
        }
    }
}
