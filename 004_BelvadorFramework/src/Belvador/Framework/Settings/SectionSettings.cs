using System.Linq;
using Ralnedex.Common.Parsing;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Settings read from key,value rows of sample sheet sections: a setting's row is the one in its
    /// section whose first token matches its name (word and case insensitive). A setting without a
    /// row gives its default or throws SettingNotFoundException. Holds no state of its own, so it is
    /// thread safe.
    /// </summary>
    internal class SectionSettings : ISettings
    {
        private readonly ISections _sections;

        public SectionSettings(ISections sections)
        {
            _sections = sections;
        }

        public T GetSetting<T>(Setting<T> setting)
        {
            var row = FindRow(setting);
            if (row != null)
                return setting.Parse(row.Length > 1 ? row[1] : "");
            if (setting.HasDefaultValue)
                return setting.DefaultValue;
            throw new SettingNotFoundException<T>(setting, "Setting not found");
        }

        /// <summary>
        /// True when the sheet has the setting or the setting has a default.
        /// </summary>
        public bool HasSetting<T>(Setting<T> setting)
        {
            return setting.HasDefaultValue || FindRow(setting) != null;
        }

        private string[] FindRow<T>(Setting<T> setting)
        {
            return _sections.GetSection(setting.SectionName)?
                .FirstOrDefault(row => IgnoreCharactersComparer.WordCaseComparer.Equals(row[0], setting.Name));
        }
    }
}
