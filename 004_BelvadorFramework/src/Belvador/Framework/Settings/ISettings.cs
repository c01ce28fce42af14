namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Typed setting values. One instance is shared by every caller, so implementations must be
    /// thread safe. Settings are looked up by section and name, not by instance.
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// Throws SettingNotFoundException if the setting has no value.
        /// </summary>
        T GetSetting<T>(Setting<T> setting);

        /// <summary>
        /// What counts as having a setting differs by implementation; see each class.
        /// </summary>
        bool HasSetting<T>(Setting<T> setting);
    }
}
