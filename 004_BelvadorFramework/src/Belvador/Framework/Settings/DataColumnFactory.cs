using System;
using System.Collections.Generic;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.Parsing;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Creates data columns. A cell is converted with the converter (ValueParser.ParseCommonType
    /// when there is none) and then checked with the constraints; a blank cell is not converted and
    /// gives the column's default (default(T) when it has none).
    /// </summary>
    internal static class DataColumnFactory
    {
        public static DataColumn<T> Create<T>(string sectionName, string name, string description,
            Func<T, bool> constraints = null, Func<string, T> converter = null)
        {
            return Create(sectionName, name, description, default(T), constraints, converter);
        }

        /// <summary>
        /// A sample with several rows takes the cell of its first row.
        /// </summary>
        public static DataColumn<T> Create<T>(string sectionName, string name, string description, T defaultValue,
            Func<T, bool> constraints = null, Func<string, T> converter = null)
        {
            return new DataColumn<T>(sectionName, name, description, defaultValue,
                cells => ConvertCell(name, cells[0], defaultValue, constraints, converter));
        }

        /// <summary>
        /// Each sample gets a list of its cells, one per row of that sample, in row order.
        /// </summary>
        public static DataColumn<List<T>> CreateAllowMultipleValues<T>(string sectionName, string name, string description,
            Func<T, bool> constraints = null, Func<string, T> converter = null)
        {
            return new DataColumn<List<T>>(sectionName, name, description, null,
                cells => cells.Select(cell => ConvertCell(name, cell, default(T), constraints, converter)).ToList());
        }

        private static T ConvertCell<T>(string name, string cell, T blankValue, Func<T, bool> constraints, Func<string, T> converter)
        {
            if (string.IsNullOrEmpty(cell))
                return blankValue;
            T value;
            try
            {
                value = (converter ?? ValueParser.ParseCommonType<T>)(cell);
            }
            catch (Exception e)
            {
                throw new RalnedexException($"Invalid value '{cell}' in column {name}: {e.Message}", e);
            }
            if (constraints != null && !constraints(value))
                throw new RalnedexException($"Invalid value '{cell}' in column {name}");
            return value;
        }
    }
}
