/*
 * Reads the [Regions] table of a tab-separated manifest into per-chromosome lists of 1-based
 * inclusive regions, in file order. The constructor does all the work in one pass: it parses the
 * sections, checks that the required columns exist, and fills the dictionary.
 * GetManifestRegionsByChromosome hands out new lists sorted by Start, but those lists hold the
 * same region objects. A caller who changes a region's Start or End therefore changes the
 * manifest's copy; the ManifestRegion copy constructor gives an independent region.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.Parsing;

namespace Belvador.Manifests.NexteraManifest
{
    /// <summary>
    /// An enrichment manifest: a tab-separated file with [Section]s, of which the [Regions] table
    /// (columns Name, Chromosome, Start, End; 1-based, both ends inclusive) is read. Other columns
    /// and sections are ignored.
    /// </summary>
    public class NexteraManifest
    {
        private const string RegionsSection = "Regions";
        private static readonly string[] RequiredRegionColumns = { "Name", "Chromosome", "Start", "End" };

        /// <summary>
        /// A mutable pair of ends; the copy constructor copies both values into a new object.
        /// </summary>
        public class ManifestRegion
        {
            public int Start { get; set; }
            public int End { get; set; }

            public ManifestRegion(int start, int end)
            {
                Start = start;
                End = end;
            }

            public ManifestRegion(ManifestRegion other) : this(other.Start, other.End)
            {
            }
        }

        private readonly Dictionary<string, List<ManifestRegion>> _regionsByChromosome = new Dictionary<string, List<ManifestRegion>>();

        public NexteraManifest(string path)
        {
            Dictionary<string, List<string[]>> sections;
            // ParseSections returns materialized lists, so the reader is already closed before any
            // section is checked.
            using (var reader = new StreamReader(path))
                sections = RalnedexFileParser.ParseSections(DelimitedReader.CreateTabDelimitedReader().EnumerateTokenizedLines(reader));
            if (!sections.ContainsKey(RegionsSection))
                throw new RalnedexException($"No [{RegionsSection}] section in manifest {path}");

            var (colNames, rows) = RalnedexFileParser.ParseDataTableWithHeader(sections[RegionsSection]);
            RalnedexFileParser.AssertRequiredColumns(RequiredRegionColumns, colNames,
                missing => { throw new RalnedexException($"Missing required column {missing} in [{RegionsSection}] of manifest {path}"); });
            // Each row is copied into a dictionary that uses WordCaseComparer, so the lookups of
            // "Chromosome", "Start" and "End" below go through that comparer rather than an exact
            // key match.
            foreach (var row in RalnedexFileParser.ParseDataTableToDictionaries(colNames, rows)
                         .Select(row => new Dictionary<string, string>(row, IgnoreCharactersComparer.WordCaseComparer)))
            {
                // The first row of a chromosome creates its list. Later rows are appended in file
                // order, and duplicates and overlaps are kept as they are.
                if (!_regionsByChromosome.TryGetValue(row["Chromosome"], out var regions))
                    _regionsByChromosome[row["Chromosome"]] = regions = new List<ManifestRegion>();
                // int.Parse throws on a Start or End that is not an integer. Nothing checks that
                // Start is at most End.
                regions.Add(new ManifestRegion(int.Parse(row["Start"]), int.Parse(row["End"])));
            }
        }

        /// <summary>
        /// Each chromosome's regions, sorted by Start.
        /// </summary>
        public Dictionary<string, List<ManifestRegion>> GetManifestRegionsByChromosome()
        {
            // OrderBy is stable, so regions with equal Start keep their file order. Each call
            // builds a new dictionary and new lists.
            return _regionsByChromosome.ToDictionary(pair => pair.Key, pair => pair.Value.OrderBy(region => region.Start).ToList());
        }
    }
}
