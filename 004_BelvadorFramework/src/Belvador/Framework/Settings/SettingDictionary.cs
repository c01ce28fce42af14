/*
 * Stores typed setting values keyed only by the pair of section name and setting name, compared
 * with StringDoubleComparer, so a Setting's other properties, such as its default and converter,
 * play no part in lookup.
 */
namespace Belvador.Framework.Settings
{
    //The SettingsDictionary was written to provide a light-weight program wide 
    //wrapper around the underlying TypedValueDictionary implementation.
    internal class SettingDictionary 
    {
        private readonly TypedValuesDictionary<(string,string)> _dictionary;
        public SettingDictionary()
        {
            _dictionary = new TypedValuesDictionary<(string, string)>(new StringDoubleComparer());
        }

        public SettingDictionary(SettingDictionary dictionary)
        {
            // Builds a new inner dictionary from the other instance's inner dictionary, with its
            // own comparer, instead of sharing that inner dictionary.
            _dictionary = new TypedValuesDictionary<(string, string)>(dictionary._dictionary, new StringDoubleComparer());
        }

        public void AddSetting<T>(Setting<T> setting, T value)
        {
            _dictionary.AddItem(GetKey(setting), value);
        }

        public bool TryGetValue<T>(Setting<T> setting, out T value)
        {
            return _dictionary.TryGetValue(GetKey(setting), out value);
        }

        private (string, string) GetKey<T>(Setting<T> setting)
        {
            return (setting.SectionName, setting.Name);
        }
    }
}
