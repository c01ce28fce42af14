/*
 * Parses a tab-delimited RNA amplicon manifest into a header and an array of targets. The file
 * overload gets a reader from the encryption handler and hands it to the TextReader overload,
 * which tokenizes the lines, splits them into named sections, and parses Header before Targets.
 * The header must come first because its format version decides which keys are required and
 * whether RnaExonVariantWildType targets are allowed. Coordinates are stored as the file value
 * minus one, so a Target Start of 5 is kept as 4; the writer adds the one back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Ralnedex.Common.Parsing;
using Belvador.SequencingFiles;
using static Belvador.Manifests.RnaAmplicon.RnaAmpliconManifest;
using static Belvador.Manifests.RnaAmplicon.RnaAmpliconManifestKeys;
using HeaderKeys = Belvador.Manifests.RnaAmplicon.RnaAmpliconManifestKeys.HeaderKeys;
using TargetCols = Belvador.Manifests.RnaAmplicon.RnaAmpliconManifestKeys.TargetColumns;

namespace Belvador.Manifests.RnaAmplicon
{
    public class RnaAmpliconManifestReader
    {
        /// <summary>
        /// Checked against the Targets table header before any row is parsed, so a missing column
        /// is reported once rather than once per row.
        /// </summary>
        private static readonly string[] RequiredTargetColumns = new string[] {TargetCols.TargetId, TargetCols.TargetType,
                                                                        TargetCols.FullAmpliconSequence, TargetCols.TargetStart,
                                                                        TargetCols.TargetLength, TargetCols.TargetNumber,
                                                                        TargetCols.Chromosome, TargetCols.Position, TargetCols.Alignment,
                                                                        TargetCols.Strand,
                                                                        TargetCols.Gene, TargetCols.TranscriptId, TargetCols.Exon};

        public static RnaAmpliconManifest ReadManifest(IFileLocation file)
        {
            // The using block disposes the stream even when parsing throws.
            using (StreamReader reader = RnaAmpliconEncryptionHandler.GetReaderForFile(file))
            {
                return ReadManifest(reader, file);
            }
        }

        public static RnaAmpliconManifest ReadManifest(TextReader reader, IFileLocation filename)
        {
            var delimitedReader = DelimitedReader.CreateTabDelimitedReader();

            var lines = delimitedReader.EnumerateTokenizedLines(reader);
            var sections = RalnedexFileParser.ParseSections(lines);

            RnaAmpliconManifestHeader header = ParseHeader(sections[SectionNames.Header], filename);
            RnaAmpliconTarget[] targets = ParseTargets(sections[SectionNames.Targets], filename);
            // Runs after every target has parsed, so a bad row is reported before any version
            // mismatch.
            VerifyTargetType(targets, header.ManifestFormatVersion);
            var manifest = new RnaAmpliconManifest(header, targets);
            manifest.Filename = filename;

            return manifest;
        }

        internal static RnaAmpliconManifestHeader ParseHeader(List<string[]> headerLines,
            IFileLocation manifestPath)
        {
            var headerKVPs = RalnedexFileParser.ParseKeyValueSettingsToDictionary(headerLines);
            // Rebuilding the dictionary with the word-case comparer makes every later TryGetValue
            // follow that comparer's equality instead of exact string matching.
            headerKVPs = new Dictionary<string, string>(headerKVPs, IgnoreCharactersComparer.WordCaseComparer);

            // Only invoked when a lookup has already failed.
            Action<string> throwMissingSetting = setting => { throw new RalnedexException(
                    $"Missing setting {setting} in header section of manifest {manifestPath}"); };

            string manifestName;
            if (!headerKVPs.TryGetValue(HeaderKeys.ManifestName, out manifestName)) throwMissingSetting(HeaderKeys.ManifestName);

            var manifestFormatVersion = GetManifestVersionFromHeader(headerKVPs, manifestPath);

            // The default survives only below format 2.1, where the short-circuit skips the
            // lookup. At 2.0 the header gets "unknown version"; at 2.1 with no Manifest File
            // Version the parse throws.
            string manifestFileVersion = "unknown version";
            if (manifestFormatVersion >= new Version("2.1")
                && !headerKVPs.TryGetValue(HeaderKeys.ManifestFileVersion, out manifestFileVersion))
                throwMissingSetting(HeaderKeys.ManifestFileVersion);

            string buildId;
            if (!headerKVPs.TryGetValue(HeaderKeys.BuildId, out buildId)) throwMissingSetting(HeaderKeys.BuildId);

            string geneModelId;
            if (!headerKVPs.TryGetValue(HeaderKeys.GeneModelId, out geneModelId)) throwMissingSetting(HeaderKeys.GeneModelId);

            return new RnaAmpliconManifestHeader(manifestName, manifestFileVersion, manifestFormatVersion, buildId,
                geneModelId);
        }

        private static Version GetManifestVersionFromHeader(Dictionary<string, string> headerKvps,
            IFileLocation manifestPath)
        {
            // Prefers Manifest Format Version and falls back to the deprecated Manifest Version.
            // With only Manifest Version 2.0 the result is 2.0; with only Manifest Version 2.2 it
            // throws, because newer formats must use the new key; with neither it throws.
            Version manifestFormatVersion = null;
            Action throwMissingFormatVersion = () =>
            {
                throw new RalnedexException(
                    $"Missing setting {HeaderKeys.ManifestFormatVersion} in header section of manifest {manifestPath}");
            };
            bool isMissingInNewFormat = false;
            string versionString;
            // Manifest Version is deprecated, check if New Format is missing
            if (!headerKvps.TryGetValue(HeaderKeys.ManifestFormatVersion, out versionString))
            {
                if (headerKvps.TryGetValue(HeaderKeys.ManifestVersion, out versionString))
                {
                    isMissingInNewFormat = true;
                } // Both Missing
                else
                {
                    throwMissingFormatVersion();
                }
            }
            try
            {
                // System.Version needs at least major.minor, so a value such as "2" throws here
                // and is rewrapped with the file path.
                manifestFormatVersion = new Version(versionString);
            }
            catch (Exception ex)
            {
                throw new RalnedexException(
                    $"File format version {versionString} is invalid in {manifestPath}. " +
                    "It should be of format major.minor or major.minor.revision.", ex);
            }
            if (isMissingInNewFormat && manifestFormatVersion >= new Version("2.1"))
            {
                throwMissingFormatVersion();
            }
            return manifestFormatVersion;
        }

        internal static RnaAmpliconTarget[] ParseTargets(List<string[]> targetLines, IFileLocation manifestPath)
        {
            // Splits the section into a column-name row and data rows. Each row then becomes a
            // dictionary keyed by column name before ParseTarget reads it.
            var (colNames, lineData) = RalnedexFileParser.ParseDataTableWithHeader(targetLines);

            //convert to dictionaries, parsing values

            RalnedexFileParser.AssertRequiredColumns(RequiredTargetColumns, colNames,
                missing => { throw new RalnedexException($"Missing required column {missing} in manifest {manifestPath}"); });

            RalnedexFileParser.AssertUniqueColumns(colNames,
                () => { throw new RalnedexException($"Duplicate columns detected in [{SectionNames.Targets}] section"); });

            RnaAmpliconTarget[] targets = RalnedexFileParser.ParseDataTableToDictionaries(colNames, lineData)
                .Select(row => new Dictionary<string, string>(row, IgnoreCharactersComparer.WordCaseComparer))
                .Select(row => ParseTarget(row, manifestPath)).ToArray();

            // Runs after all rows are parsed, so an unparsable row is reported before a duplicate
            // ID.
            VerifyUniqueIds(targets);

            return targets;
        }

        internal static RnaAmpliconTarget ParseTarget(Dictionary<string, string> entry, IFileLocation manifestPath)
        {
            // Identity converter, so plain string columns still go through getValue's
            // missing-column and error wrapping.
            Func<string, string> id = str => str;
            string sequence = getValue(TargetCols.FullAmpliconSequence, id);
            string targetID = getValue(TargetCols.TargetId, id);
            var targetType = getValue(TargetCols.TargetType, ValueParser.ParseEnum<TargetType>);
            // The sequence is checked before the numeric columns are parsed, so a bad sequence is
            // the first error reported for the row.
            VerifySequence(sequence, targetID, manifestPath);

            int targetStart = getValue(TargetCols.TargetStart, int.Parse) - 1;
            int targetLength = getValue(TargetCols.TargetLength, int.Parse);
            int targetNumber = getValue(TargetCols.TargetNumber, int.Parse);

            // Multi-segment columns hold several values split by ';', with '"' as the quote
            // character and '#' passed as the reader's third character.
            var parser = new DelimitedReader(';', '"', '#');

            var chromosomes = getValue(TargetCols.Chromosome, parser.ParseDelimitedLine);
            // Positions also lose one, so "100;200" becomes [99, 199].
            var positions = getValue(TargetCols.Position, str => parser.ParseDelimitedLine(str).Select(int.Parse).Select(i => i - 1).ToArray());
            var alignments = getValue(TargetCols.Alignment, str => parser.ParseDelimitedLine(str).Select(c => new CigarAlignment(c)).ToArray());
            var strands = getValue(TargetCols.Strand, str => parser.ParseDelimitedLine(str).Select(StrandExtensions.ParseStrand).ToArray());

            // The Position count sets the segment count. expandOrVerify reads this local, so it
            // must be assigned before any of those calls.
            int wantedSize = positions.Length;

            // A single value is repeated for every segment. With Position "100;200", Chromosome
            // "chr1" becomes two entries, while an Alignment with three values throws.
            chromosomes = expandOrVerify(chromosomes, TargetCols.Chromosome);
            alignments = expandOrVerify(alignments, TargetCols.Alignment);
            strands = expandOrVerify(strands, TargetCols.Strand);

            var geneInformations = new GeneInformation[wantedSize];
            
            // Blank entries become null, so "GENE1;" yields a gene name for the first segment
            // only.
            var geneNames = getValue(TargetCols.Gene, str => parser.ParseDelimitedLine(str).Select( e =>
                string.IsNullOrWhiteSpace(e) ? null : e).ToArray());
            geneNames = expandOrVerify(geneNames, TargetCols.Gene);

            var transcriptIds = getValue(TargetCols.TranscriptId, str => parser.ParseDelimitedLine(str).Select( e =>
                string.IsNullOrWhiteSpace(e) ? null : e).ToArray());
            transcriptIds = expandOrVerify(transcriptIds, TargetCols.TranscriptId);

            var exons = getValue(TargetCols.Exon, str => parser.ParseDelimitedLine(str).Select( e =>
                string.IsNullOrWhiteSpace(e) ? null : e).ToArray());
            exons = expandOrVerify(exons, TargetCols.Exon);

            for (int i = 0; i < wantedSize; i++)
            {
                // A segment gets no GeneInformation only when its gene, exon and transcript are
                // all blank.
                geneInformations[i] = geneNames[i] == null && exons[i] == null && transcriptIds[i] == null ? null : new GeneInformation(geneNames[i], exons[i], transcriptIds[i]);
            }
            var alignmentSegments = new AmpliconAlignmentSegment[wantedSize];
            for (int i = 0; i < wantedSize; i++)
            {
                alignmentSegments[i] = new AmpliconAlignmentSegment(chromosomes[i], positions[i], alignments[i], strands[i], geneInformations[i]);
            }

            // The fourth argument tells whether Target Number is negative.
            return new RnaAmpliconTarget(targetID, targetNumber, targetType, targetNumber < 0, sequence, targetStart, targetLength, alignmentSegments);

            // Looks up the column and applies the converter, and any converter exception is
            // rethrown with the raw value, the column and the manifest path. The columns are
            // already checked to exist, so the missing branch is reached only if the row
            // dictionary lacks the key.
            T getValue<T>(string columnName, Func<string, T> converter)
            {
                string valueAsString;
                T value;
                if (entry.TryGetValue(columnName, out valueAsString))
                {
                    try
                    {
                        value = converter(valueAsString);
                    }
                    catch (Exception ex)
                    {
                        throw new RalnedexException(
                            $"Failed to parse value {valueAsString} for column {columnName} in manifest {manifestPath}", ex);
                    }
                }
                else
                {
                    throw new RalnedexException(
                        $"Missing value for column {columnName} in manifest {manifestPath}");
                }
                return value;
            }

            // The error quotes the raw strings from the row, so the message shows both the
            // offending column and the Position text.
            T[] expandOrVerify<T>(T[] values, string field)
            {   
                // The length-1 case applies only when there are two or more segments. With one
                // segment it falls through to the equality check, which passes.
                if (values.Length == 1 && wantedSize > 1) return Enumerable.Repeat(values[0], wantedSize).ToArray();
                if (values.Length != wantedSize)
                {
                    throw new RalnedexException(
                        $"Number of values in {field} must be 1 or must match the number of positions:" +
                        $" {entry[field]} vs {entry[TargetCols.Position]} (in manifest {manifestPath})");
                }
                return values;
            }
        }

        private static void VerifySequence(string sequence, string targetId, IFileLocation manifestFile)
        {
            if (sequence.Length == 0)
            {
                throw new RalnedexException($"No amplicon sequence specified for target {targetId} in {manifestFile}");
            }
            // The check is case-insensitive because each character is upper-cased first: "acgtn"
            // passes and "ACGU" fails.
            var seqChars = new HashSet<char> {'A', 'T', 'C', 'G', 'N'};
            if (!sequence.All(c => seqChars.Contains(char.ToUpper(c))))
                throw new RalnedexException(
                    $"Illegal characters in amplicon sequence (must be atcgnATCGN) for target {targetId} in {manifestFile}");
        }

        private static void VerifyUniqueIds(RnaAmpliconTarget[] targets)
        {
            // Uses the default string comparer, so IDs that differ only in case count as distinct,
            // unlike column and header keys. The first repeated ID throws.
            var targetIDs = new HashSet<string>();
            foreach (var target in targets)
            {
                if (!targetIDs.Contains(target.TargetID))
                {
                    targetIDs.Add(target.TargetID);
                }
                else
                {
                    throw new RalnedexException($"Duplicate target ID \"{target.TargetID}\" for target {target.ExpressiveTargetID}");
                }
            }
        }
        private static void VerifyTargetType(RnaAmpliconTarget[] targets, Version manifestFormatVersion)
        {
            // Example: a 2.1 manifest containing an RnaExonVariantWildType target throws, and the
            // same target in a 2.2 manifest passes.
            var minFormatVersion = new Version("2.2");
            foreach (var target in targets)
            {
                if (manifestFormatVersion < minFormatVersion && target.TargetType == TargetType.RnaExonVariantWildType)
                {
                    throw new RalnedexException($"Target type {TargetType.RnaExonVariantWildType} " +
                                                $"is not valid for format version {manifestFormatVersion}. ");
                }
            }
        }
    }
}
