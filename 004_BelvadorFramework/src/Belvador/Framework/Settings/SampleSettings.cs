/*
 * Factory helpers that stamp every setting with the "Settings" section and every data column with
 * the "Data" section of a sample sheet, so callers supply only the name, description, optional
 * default, constraints and converter. Converters adds a builder for list-valued fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Ralnedex.Common.Parsing;

namespace Belvador.Framework.Settings
{
    public class SampleSettings
    {
        private const string SAMPLESHEET_SETTINGS_SECTION = "Settings";
        private const string SAMPLESHEET_DATA_SECTION = "Data";
        
        public static Setting<T> CreateSetting<T>(string name, string description, T defaultValue, Expression<Func<T, bool>> constraints = null,
            Func<string, T> converter = null)
        {
            return Setting<T>.Create(SAMPLESHEET_SETTINGS_SECTION, name, description, defaultValue, constraints, converter);
        }

        public static Setting<T> CreateSetting<T>(string name, string description, Expression<Func<T, bool>> constraints = null,
            Func<string, T> converter = null)
        {
            return Setting<T>.Create(SAMPLESHEET_SETTINGS_SECTION, name, description, constraints, converter);
        }

		public static DataColumn<T> CreateColumn<T>(string name, string description, Func<T, bool> constraints = null,
			Func<string, T> converter = null)
		{
			return DataColumnFactory.Create(SAMPLESHEET_DATA_SECTION, name, description, constraints, converter);
		}

		public static DataColumn<T> CreateColumn<T>(string name, string description, T defaultValue, Func<T, bool> constraints = null,
			Func<string, T> converter = null)
		{
			return DataColumnFactory.Create(SAMPLESHEET_DATA_SECTION, name, description, defaultValue, constraints, converter);
		}

		public static class Converters
		{
			/// <summary>
			/// Returns a converter that splits one field into tokens and converts each one, falling
			/// back to ValueParser.ParseCommonType when no element converter is given. For example,
			/// with the default ';' and an int converter, the field 1;2;3 becomes a list of 1, 2
			/// and 3.
			/// </summary>
			public static Func<string, List<T>> ListConverter<T>(char delimiter = ';', Func<string, T> converter = null)
			{
				converter = converter ?? ValueParser.ParseCommonType<T>;
				return field =>
				{
					// A new reader is made for each field, so the returned function keeps no
					// parsing state between calls.
					var reader = new DelimitedReader(delimiter, '"', '#');
					var tokens = reader.ParseDelimitedLine(field);
					return tokens.Select(converter).ToList();
				};
			}
		}

		public static DataColumn<List<T>> CreateColumnAllowMultipleValues<T>(string name, string description, Func<T, bool> constraints = null,
		    Func<string, T> converter = null)
		{
		    return DataColumnFactory.CreateAllowMultipleValues(SAMPLESHEET_DATA_SECTION, name, description, constraints, converter);
		}

	    public static DataColumn<T>[] CreateColumnWithAlternateNames<T>(IEnumerable<string> names, string description,
	        Func<T, bool> constraints = null,
	        Func<string, T> converter = null)
	    {
	        // Produces one column per name, in the order given, all sharing the same description,
	        // constraints and converter.
	        return names.Select(name =>
	            DataColumnFactory.Create(SAMPLESHEET_DATA_SECTION, name, description, constraints, converter)).ToArray();
	    }
    }
}
