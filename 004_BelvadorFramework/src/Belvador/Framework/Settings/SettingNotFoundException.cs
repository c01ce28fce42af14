using System;

namespace Belvador.Framework.Settings
{
    public class SettingNotFoundException<T> : Exception
    {
        public SettingNotFoundException(Setting<T> setting, string message)
            : base($"{message}: {setting.Name} in section [{setting.SectionName}]")
        {
        }
    }
}
