/*
 * Writes a manifest back out in the tab-delimited layout the reader parses. It writes a Header
 * section of standard keys, then any extra header pairs, then a Targets section with one column
 * row and one line per target. Per-segment values are joined with ';'. Positions and Target Start
 * get one added to undo the reader's shift. Missing gene information is written as empty strings,
 * which the reader turns back into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Ralnedex.Common.Parsing;
using Belvador.SequencingFiles;
using HeaderKeys = Belvador.Manifests.RnaAmplicon.RnaAmpliconManifestKeys.HeaderKeys;
using SectionNames = Belvador.Manifests.RnaAmplicon.RnaAmpliconManifestKeys.SectionNames;
using TargetCols = Belvador.Manifests.RnaAmplicon.RnaAmpliconManifestKeys.TargetColumns;
using RnaAmpliconManifestHeader = Belvador.Manifests.RnaAmplicon.RnaAmpliconManifest.RnaAmpliconManifestHeader;

namespace Belvador.Manifests.RnaAmplicon
{
    public class RnaAmpliconManifestWriter
    {
        /// <summary>
        /// Always written in place of the header's own format version. Being 2.2, it satisfies the
        /// reader's 2.1 file-version rule and allows RnaExonVariantWildType targets, so every
        /// target type reads back.
        /// </summary>
        public static readonly Version CurrentManifestFormatVersion = new Version("2.2");

        internal static string JoinSegmentValues<T>(RnaAmpliconTarget target, Func<AmpliconAlignmentSegment, T> selector)
        {
            return string.Join(";", target.Segments.Select(selector));
        }

        private static string JoinTokens(string[] tokens)
        {
            return String.Join("\t", tokens);
        }

        public static void WriteManifest(RnaAmpliconManifest manifest, IFileLocation file,
            Dictionary<string, string> extraHeader = null, bool encrypt = false)
        {
            using (StreamWriter writer = RnaAmpliconEncryptionHandler.GetWriterForFile(file, encrypt))
            {
                WriteManifest(manifest, writer, extraHeader);
            }
        }

        public static void WriteManifest(RnaAmpliconManifest manifest, TextWriter writer,
            Dictionary<string, string> extraHeader = null)
        {
            extraHeader = extraHeader ?? new Dictionary<string, string>();
            var headerLines = ComposeHeader(manifest.Header);
            // Runs before anything is written, so a clashing extra key throws while the writer is
            // still empty.
            var extraHeaderLines = ComposeExtraHeader(extraHeader, headerLines);
            WriteHeader(writer, headerLines.Concat(extraHeaderLines));
            var (targetHeader, targetLines) = ComposeTargets(manifest.Targets);
            WriteTargets(writer, targetHeader, targetLines);
        }

        internal static void WriteHeader(TextWriter writer, IEnumerable<string[]> headerLines)
        {
            writer.WriteLine($"[{SectionNames.Header}]");
            foreach (var line in headerLines)
            {
                writer.WriteLine(JoinTokens(line));
            }
        }

        internal static void WriteTargets(TextWriter writer, string[] targetHeader, IEnumerable<string[]> targetLines)
        {
            writer.WriteLine($"[{SectionNames.Targets}]");
            writer.WriteLine(JoinTokens(targetHeader));
            foreach (var line in targetLines)
            {
                writer.WriteLine(JoinTokens(line));
            }
        }

        internal static IEnumerable<string[]> ComposeHeader(RnaAmpliconManifestHeader header)
        {
            var headerLines = new List<string[]>();
            headerLines.Add(new[] {HeaderKeys.ManifestName, header.ManifestName});
            headerLines.Add(new[] {HeaderKeys.ManifestFormatVersion, CurrentManifestFormatVersion.ToString()});
            // A header read from a format earlier than 2.1 carries "unknown version", and that
            // text is written here as the file version.
            headerLines.Add(new[] {HeaderKeys.ManifestFileVersion, header.ManifestFileVersion});
            headerLines.Add(new[] {HeaderKeys.BuildId, header.BuildID});
            headerLines.Add(new[] {HeaderKeys.GeneModelId, header.GeneModelID});
            return headerLines;
        }

        internal static IEnumerable<string[]> ComposeExtraHeader(Dictionary<string, string> extraHeader,
            IEnumerable<string[]> existingHeaderLines)
        {
            // The check runs eagerly when the method is called, but the returned pairs are
            // produced lazily as the header is written.
            foreach (var key in extraHeader.Keys)
            {
                // Uses the same comparer the reader applies to header keys, so a key that differs
                // only in case or ignored characters still counts as a clash.
                if (existingHeaderLines.Any(line => IgnoreCharactersComparer.WordCaseComparer.Equals(key, line[0])))
                {
                    throw new RalnedexException(
                        $"Cannot specify standard header keys in extra header arguments. key = {key}");
                }
            }
            return extraHeader.Select(kvp => new[] {kvp.Key, kvp.Value});
        }

        internal static (string[] targetHeader, IEnumerable<string[]> targets) ComposeTargets(
            RnaAmpliconTarget[] targets)
        {
            // The column order differs from the reader's required list, which is fine because the
            // reader looks columns up by name.
            string[] fields =
            {
                TargetCols.TargetId,
                TargetCols.TargetType,
                TargetCols.Gene,
                TargetCols.TranscriptId,
                TargetCols.Exon,
                TargetCols.Chromosome,
                TargetCols.Position,
                TargetCols.Alignment,
                TargetCols.Strand,
                TargetCols.FullAmpliconSequence,
                TargetCols.TargetStart, TargetCols.TargetLength, TargetCols.TargetNumber
            };

            var targetLines = targets.Select(target => new[]
            {
                target.TargetID,
                target.TargetType.ToString(),
                JoinSegmentValues(target, seg => seg.GeneInformation?.GeneName ?? ""),
                JoinSegmentValues(target, seg => seg.GeneInformation?.TranscriptID ?? ""),
                JoinSegmentValues(target, seg => seg.GeneInformation?.Exon ?? ""),
                JoinSegmentValues(target, seg => seg.Chromosome),
                JoinSegmentValues(target, seg => seg.Position + 1),
                JoinSegmentValues(target, seg => seg.Alignment),
                JoinSegmentValues(target, seg => seg.Strand),
                target.FullAmpliconSequence,
                (target.TargetStart + 1).ToString(),
                target.TargetLength.ToString(),
                target.TargetNumber.ToString()
            });
            return (fields, targetLines);
        }
    }
}
