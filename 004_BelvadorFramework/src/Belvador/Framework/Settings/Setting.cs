using System;
using System.Linq.Expressions;
using Ralnedex.Common;
using Ralnedex.Common.Parsing;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Declares a setting: where it lives (section and name), its optional default, and how its
    /// text is converted and checked.
    /// </summary>
    public class Setting<T>
    {
        private Setting(string sectionName, string name, string description, bool hasDefaultValue, T defaultValue,
            Expression<Func<T, bool>> constraints, Func<string, T> converter)
        {
            SectionName = sectionName;
            Name = name;
            Description = description;
            HasDefaultValue = hasDefaultValue;
            DefaultValue = defaultValue;
            Constraints = constraints;
            Converter = converter;
        }

        public string SectionName { get; }
        public string Name { get; }
        public string Description { get; }
        public bool HasDefaultValue { get; }
        public T DefaultValue { get; }
        public Expression<Func<T, bool>> Constraints { get; }
        public Func<string, T> Converter { get; }

        /// <summary>
        /// A setting with a default. A null default counts as no default.
        /// </summary>
        public static Setting<T> Create(string sectionName, string name, string description, T defaultValue,
            Expression<Func<T, bool>> constraints = null, Func<string, T> converter = null)
        {
            return new Setting<T>(sectionName, name, description, defaultValue != null, defaultValue, constraints, converter);
        }

        public static Setting<T> Create(string sectionName, string name, string description,
            Expression<Func<T, bool>> constraints = null, Func<string, T> converter = null)
        {
            return new Setting<T>(sectionName, name, description, false, default(T), constraints, converter);
        }

        /// <summary>
        /// Converts the text with the converter (ValueParser.ParseCommonType when there is none),
        /// then checks the converted value against the constraints. A failure of either throws,
        /// naming the setting.
        /// </summary>
        internal T Parse(string text)
        {
            T value;
            try
            {
                value = (Converter ?? ValueParser.ParseCommonType<T>)(text);
            }
            catch (Exception e)
            {
                throw new RalnedexException($"Invalid value '{text}' for setting {Name} in section [{SectionName}]: {e.Message}", e);
            }
            if (Constraints != null && !Constraints.Compile()(value))
                throw new RalnedexException($"Invalid value '{text}' for setting {Name} in section [{SectionName}]: must satisfy {Constraints}");
            return value;
        }
    }
}
