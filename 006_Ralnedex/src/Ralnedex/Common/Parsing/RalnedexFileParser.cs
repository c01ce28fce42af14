using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralnedex.Common.Parsing
{
    /// <summary>
    /// Turns tokenized lines of a sectioned file ("[Name]" lines followed by key/value rows or a
    /// table with a header row) into sections, settings and table rows.
    /// </summary>
    public static class RalnedexFileParser
    {
        /// <summary>
        /// Groups the lines under the "[Name]" line before them, keyed by "Name". A section line may
        /// carry empty tokens after it ("[Data],,,"). Lines before the first section are dropped; a
        /// repeated section adds its lines to the first one.
        /// </summary>
        public static Dictionary<string, List<string[]>> ParseSections(IEnumerable<string[]> lines)
        {
            var sections = new Dictionary<string, List<string[]>>();
            List<string[]> current = null;
            foreach (var line in lines)
            {
                string sectionName = GetSectionName(line);
                if (sectionName != null)
                {
                    if (!sections.TryGetValue(sectionName, out current))
                    {
                        current = new List<string[]>();
                        sections.Add(sectionName, current);
                    }
                }
                else if (current != null)
                {
                    current.Add(line);
                }
            }
            return sections;
        }

        private static string GetSectionName(string[] line)
        {
            if (line.Length == 0) return null;
            string first = line[0].Trim();
            if (first.Length < 2 || first[0] != '[' || first[first.Length - 1] != ']') return null;
            if (!line.Skip(1).All(string.IsNullOrWhiteSpace)) return null;
            return first.Substring(1, first.Length - 2).Trim();
        }

        /// <summary>
        /// Key = first token, value = second token ("" when there is none). Lines with a blank key
        /// are skipped; a repeated key throws.
        /// </summary>
        public static Dictionary<string, string> ParseKeyValueSettingsToDictionary(IEnumerable<string[]> lines)
        {
            var settings = new Dictionary<string, string>();
            foreach (var line in lines)
            {
                if (line.Length == 0 || string.IsNullOrWhiteSpace(line[0])) continue;
                string key = line[0];
                if (settings.ContainsKey(key))
                    throw new RalnedexException($"Duplicate key {key}");
                settings.Add(key, line.Length > 1 ? line[1] : "");
            }
            return settings;
        }

        /// <summary>
        /// The first line holds the column names; every later line is a row.
        /// </summary>
        public static (string[] colNames, List<string[]> rows) ParseDataTableWithHeader(IEnumerable<string[]> lines)
        {
            var allLines = lines.ToList();
            if (allLines.Count == 0) return (new string[0], new List<string[]>());
            return (allLines[0], allLines.Skip(1).ToList());
        }

        /// <summary>
        /// Calls onMissing with each required name absent from columns (compared word and case
        /// insensitively).
        /// </summary>
        public static void AssertRequiredColumns(IEnumerable<string> required, IEnumerable<string> columns, Action<string> onMissing)
        {
            var present = new HashSet<string>(columns, IgnoreCharactersComparer.WordCaseComparer);
            foreach (var name in required)
            {
                if (!present.Contains(name)) onMissing(name);
            }
        }

        /// <summary>
        /// Calls onDuplicate when two column names are equal word and case insensitively.
        /// </summary>
        public static void AssertUniqueColumns(IEnumerable<string> columns, Action onDuplicate)
        {
            var seen = new HashSet<string>(IgnoreCharactersComparer.WordCaseComparer);
            foreach (var name in columns)
            {
                if (!seen.Add(name))
                {
                    onDuplicate();
                    return;
                }
            }
        }

        /// <summary>
        /// One dictionary per row, column name to cell; cells missing at the end of a short row are
        /// left out and cells beyond the last column are ignored.
        /// </summary>
        public static IEnumerable<Dictionary<string, string>> ParseDataTableToDictionaries(string[] colNames, IEnumerable<string[]> rows)
        {
            foreach (var row in rows)
            {
                var entry = new Dictionary<string, string>();
                for (int i = 0; i < colNames.Length && i < row.Length; i++)
                {
                    entry.Add(colNames[i], row[i]);
                }
                yield return entry;
            }
        }
    }
}
