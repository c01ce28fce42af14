namespace Belvador.Framework.Settings
{
    public class ProgrammaticSettings : ISettings
    {
        private readonly SettingDictionary _settings;
        //NOTE: This must be a thread safe implementation of ISettings.
        //Currently either all ISettings must be thread safe or
        //copies must be passed to the DP's instead of a reference to the
        //original object. The second solution would cause significant
        //memory bloat so we currently require all ISettings
        //to be thread safe.
        private readonly ISettings _defaultSettings;

        internal ProgrammaticSettings(SettingDictionary settings)
        {
            _settings = settings;
            // Defaults are created per instance; the note above requires them to be thread safe.
            _defaultSettings = SettingsFactory.CreateDefaultSettings();
        }

        /// <summary>
        /// Throws SettingNotFoundException<typeparam name="T"></typeparam> if setting is not found.
        /// </summary>
        public T GetSetting<T>(Setting<T> setting)
        {
            // Explicitly set values win. Anything else falls back to the defaults, which may throw
            // SettingNotFoundException.
            if (_settings.TryGetValue(setting, out T value))
                return value;
            return _defaultSettings.GetSetting<T>(setting);
        }

        /// <summary>
        /// Determines whether the specified setting has been set.
        /// </summary>
        public bool HasSetting<T>(Setting<T> setting)
        {
            // Reports only explicitly set values. A setting available only through the defaults
            // returns false here, even though GetSetting returns it.
            return _settings.TryGetValue(setting, out T _);
        }
    }
}
