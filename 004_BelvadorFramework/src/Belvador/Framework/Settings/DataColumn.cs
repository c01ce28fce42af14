using System;
using System.Collections.Generic;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Declares a per-sample column of a sample sheet: where it lives (section and column name),
    /// the value a sample gets when the column or its cell is blank, and how a sample's cells are
    /// converted.
    /// </summary>
    public class DataColumn<T>
    {
        private readonly Func<List<string>, T> _parse;

        internal DataColumn(string sectionName, string name, string description, T defaultValue, Func<List<string>, T> parse)
        {
            SectionName = sectionName;
            Name = name;
            Description = description;
            DefaultValue = defaultValue;
            _parse = parse;
        }

        public string SectionName { get; }
        public string Name { get; }
        public string Description { get; }
        public T DefaultValue { get; }

        /// <summary>
        /// Converts the trimmed cells of one sample, one cell per row of that sample.
        /// </summary>
        internal T Parse(List<string> cells)
        {
            return _parse(cells);
        }
    }
}
