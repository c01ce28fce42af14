namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Two settings layered: the first wins when it has the setting, else the second when it has
    /// it, else the first answers (with its default or SettingNotFoundException). Thread safe when
    /// both are.
    /// </summary>
    internal class NestedSettingsProcessor : ISettings
    {
        private readonly ISettings _settings;
        private readonly ISettings _other;

        public NestedSettingsProcessor(ISettings settings, ISettings other)
        {
            _settings = settings;
            _other = other;
        }

        public T GetSetting<T>(Setting<T> setting)
        {
            if (!_settings.HasSetting(setting) && _other.HasSetting(setting))
                return _other.GetSetting(setting);
            return _settings.GetSetting(setting);
        }

        public bool HasSetting<T>(Setting<T> setting)
        {
            return _settings.HasSetting(setting) || _other.HasSetting(setting);
        }
    }
}
