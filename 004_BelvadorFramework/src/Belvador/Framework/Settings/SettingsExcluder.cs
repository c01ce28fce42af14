using System;
using System.Collections.Generic;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// A wrapper of settings classes which excludes certain sections by throwing
    /// an exception if settings of the corresponding sections are requested.
    /// </summary>
    internal class SettingsExcluder : ISettings
    {
        private readonly ISettings _settings;
        private readonly HashSet<string> _excludedSections;

        public SettingsExcluder(ISettings settings, params string[] excludedSections)
        {
            _settings = settings;
            // Section names are matched ignoring case.
            _excludedSections = new HashSet<string>(excludedSections, StringComparer.OrdinalIgnoreCase);
        }

        public T GetSetting<T>(Setting<T> setting)
        {
            // Excluded sections never reach the inner settings: the setting's declared default is
            // returned, otherwise SettingNotFoundException is thrown.
            if (_excludedSections.Contains(setting.SectionName))
            {
                if (setting.HasDefaultValue)
                    return setting.DefaultValue;
                throw new SettingNotFoundException<T>(setting, "Setting not found");
            }
            return _settings.GetSetting(setting);
        }

        public bool HasSetting<T>(Setting<T> setting)
        {
            // Returns false for excluded sections even when a default exists, although GetSetting
            // would return that default.
            return !_excludedSections.Contains(setting.SectionName) && _settings.HasSetting(setting);
        }
    }
}
