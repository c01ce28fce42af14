using System;
using System.Globalization;
using System.Linq;
using Ralnedex.Common.FileSystem;

namespace Ralnedex.Common.Parsing
{
    /// <summary>
    /// Converts text values from settings and manifest files to typed values.
    /// </summary>
    public static class ValueParser
    {
        /// <summary>
        /// Parses an enum by member name, ignoring case and surrounding white space; numbers and
        /// unknown names throw.
        /// </summary>
        public static T ParseEnum<T>(string value) where T : struct, Enum
        {
            return (T)ParseEnum(typeof(T), value);
        }

        private static object ParseEnum(Type enumType, string value)
        {
            string trimmed = value?.Trim();
            string name = Enum.GetNames(enumType).FirstOrDefault(n => string.Equals(n, trimmed, StringComparison.OrdinalIgnoreCase));
            if (name == null)
                throw new RalnedexException(
                    $"'{value}' is not a valid {enumType.Name}; expected one of {string.Join(", ", Enum.GetNames(enumType))}");
            return Enum.Parse(enumType, name);
        }

        /// <summary>
        /// The default converter of settings and columns: string (unchanged), int, double
        /// (invariant culture), bool ("true"/"false", any case), enum (by name) and IFileLocation
        /// (a FileLocation for the path). Any other type throws.
        /// </summary>
        public static T ParseCommonType<T>(string value)
        {
            Type type = typeof(T);
            if (type == typeof(string)) return (T)(object)value;
            if (type == typeof(int)) return (T)(object)int.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return (T)(object)double.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return (T)(object)bool.Parse(value);
            if (type.IsEnum) return (T)ParseEnum(type, value);
            if (type == typeof(IFileLocation)) return (T)(object)new FileLocation(value);
            throw new RalnedexException($"Cannot parse '{value}': no default conversion to {type.Name}");
        }
    }
}
