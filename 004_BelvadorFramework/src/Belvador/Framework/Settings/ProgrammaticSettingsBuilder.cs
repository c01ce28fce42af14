/*
 * Collects setting values fluently into a SettingDictionary and wraps them in a
 * ProgrammaticSettings, which falls back to the default settings for any setting not added.
 */
namespace Belvador.Framework.Settings
{
    public class ProgrammaticSettingsBuilder
    {
        private readonly SettingDictionary _settings;

        public ProgrammaticSettingsBuilder()
        {
            _settings = new SettingDictionary();
        }

        public ProgrammaticSettingsBuilder WithSetting<T>(Setting<T> setting, T value)
        {
            _settings.AddSetting(setting, value);
            return this;
        }

        public ISettings ToSettings()
        {
            return new ProgrammaticSettings(new SettingDictionary(_settings));
        }
    }
}
