using System;
using System.Collections.Generic;
using System.Linq;
using Belvador.Framework.DataTypes;
using Ralnedex.Common;
using Ralnedex.Common.Parsing;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Per-sample data from sample sheet tables: a table's first line holds the column names, each
    /// later line is a row; column names match word and case insensitively. The samples are the
    /// rows of [Data], in order (a sample with several rows counts once). Sections are read on each
    /// call, so nothing is read until data is asked for, and the class is thread safe.
    /// </summary>
    internal class SampleSheetData : IData
    {
        private const string DataSection = "Data";
        private readonly ISections _sections;
        private readonly string _sampleIdHeader;
        private readonly string _sampleNameHeader;

        public SampleSheetData(ISections sections, string sampleIdHeader, string sampleNameHeader)
        {
            _sections = sections;
            _sampleIdHeader = sampleIdHeader;
            _sampleNameHeader = sampleNameHeader;
        }

        public bool HasData<T>(DataColumn<T> dataColumn)
        {
            return IndexOf(ReadTable(dataColumn.SectionName).colNames, dataColumn.Name) >= 0;
        }

        public SampleSet<T> GetData<T>(DataColumn<T> dataColumn)
        {
            var samples = GetSamples();
            var (colNames, rows) = ReadTable(dataColumn.SectionName);
            int index = IndexOf(colNames, dataColumn.Name);
            int idIndex = IndexOf(colNames, _sampleIdHeader);
            return samples.SelectData((sample, _) =>
            {
                var cells = index < 0 || idIndex < 0 ? new List<string>() : rows
                    .Where(line => Cell(line, idIndex) == sample.Id)
                    .Select(line => Cell(line, index)).ToList();
                return cells.Count == 0 ? dataColumn.DefaultValue : dataColumn.Parse(cells);
            });
        }

        /// <summary>
        /// Each sample with its first row of [Data]; Number counts the samples from 1.
        /// </summary>
        private SampleSet<string[]> GetSamples()
        {
            var samples = new SampleSet<string[]>();
            var (colNames, rows) = ReadTable(DataSection);
            if (rows.Count == 0)
                return samples;
            int idIndex = IndexOf(colNames, _sampleIdHeader);
            if (idIndex < 0)
                throw new RalnedexException($"Section [{DataSection}] has no column {_sampleIdHeader}");
            int nameIndex = IndexOf(colNames, _sampleNameHeader);
            foreach (var row in rows)
            {
                var sample = new SampleInfo(Cell(row, idIndex), nameIndex < 0 ? null : Cell(row, nameIndex), samples.Count + 1);
                if (!samples.Keys.Contains(sample))
                    samples.Add(sample, row);
            }
            return samples;
        }

        private (string[] colNames, List<string[]> rows) ReadTable(string sectionName)
        {
            return RalnedexFileParser.ParseDataTableWithHeader(_sections.GetSection(sectionName) ?? new List<string[]>());
        }

        private static int IndexOf(string[] colNames, string name)
        {
            return Array.FindIndex(colNames, col => IgnoreCharactersComparer.WordCaseComparer.Equals(col, name));
        }

        /// <summary>
        /// A short row has blank cells at its end.
        /// </summary>
        private static string Cell(string[] row, int index)
        {
            return index < row.Length ? row[index] : "";
        }
    }
}
