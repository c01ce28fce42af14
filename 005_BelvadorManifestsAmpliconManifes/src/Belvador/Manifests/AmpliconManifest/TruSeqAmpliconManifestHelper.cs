/*
 * Reads and writes TruSeq amplicon manifests (tab-delimited text split into [Header], [Probes],
 * [Targets] and [Intervals] sections) and builds a padded pseudogenome from a loaded manifest. The
 * stream loader reads the lines once. It switches section at each bracketed header and maps each
 * section's first row onto the static column-name tables. Later rows become probe sets, targets
 * linked to probes already read, and per-chromosome intervals that are merged at the end. The
 * writer reverses this with the same column tables, emitting an optional column only when some
 * record fills it. GeneratePseudogenomeSequence sets each target's ConcatenatedOffset, which
 * CreatePositionMapping reads, so the sequence must be generated before the mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Ralnedex.Common.Parsing;
using Belvador.SequencingFiles;

namespace Belvador.Manifests.AmpliconManifest
{
    public static class TruSeqAmpliconManifestHelper
    {
        /// <summary>
        /// Uses the file's Name as the manifest name and passes its read stream to the stream
        /// overload, whose StreamReader disposes that stream when parsing ends.
        /// </summary>
        public static AmpliconManifest LoadTruSeqAmpliconManifest(IFileLocation file)
        {
            return LoadTruSeqAmpliconManifest(file.Name, file.OpenRead());
        }

        /// <summary>
        /// Wraps the path in a FileLocation and goes through the IFileLocation overload, so the
        /// manifest name is whatever that location reports as its Name.
        /// </summary>
        public static AmpliconManifest LoadTruSeqAmpliconManifest(string filePath)
        {
            return LoadTruSeqAmpliconManifest(new FileLocation(filePath));
        }

        /// <summary>
        /// Parses the whole stream before building anything that depends on all sections: targets
        /// must be non-empty, intervals are merged per chromosome, and build IDs are reconciled.
        /// Any row error is rethrown as a RalnedexException that carries the offending line and the
        /// inner exception text.
        /// </summary>
        public static AmpliconManifest LoadTruSeqAmpliconManifest(string manifestName, Stream inputStream)
        {
            var manifest = new AmpliconManifest { Name = manifestName };

            // Keyed by LocusID so target rows can find their probes; a repeated LocusID replaces
            // the dictionary entry but both probe sets stay in the probes list.
            var probeDictionary = new Dictionary<string, ProbeSet>();
            var probes = new List<ProbeSet>();
            var targets = new List<ProbeSetTarget>();
            Dictionary<string, ProbeSetTarget> targetDictionary = new Dictionary<string, ProbeSetTarget>();
            var intervalDictionary = new Dictionary<string, List<Interval>>();
            // Each array has one slot per name in the matching column table, holding that column's
            // position in the row or a negative value when the header lacks it. Each stays null
            // until its section's header row has been read.
            int[] probeColumnAssignment = null;
            int[] targetColumnAssignment = null;
            int[] intervalColumnAssignment = null;

            // Records each section seen so that a second header for the same section fails instead
            // of silently mixing rows.
            var blocksFound = new HashSet<ManifestBlockType>();

            using (var reader = new StreamReader(inputStream))
            {
                // Starts at -1 so the first row after a section header is counted as row 0, the
                // column-name row.
                int lineNumber = -1;
                ManifestBlockType currentBlock = ManifestBlockType.None;
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null) break;

                    // trim the tabs at the end of each line so that long tab delimited lines are compressed
                    line = line.TrimEnd();

                    // skip over any empty lines
                    if (line.Length == 0) continue;

                    // Fields are split on tabs only; since the line was trimmed first, trailing
                    // empty fields do not count toward the field checks below.
                    string[] bits = line.Split('\t');

                    // The lookup ignores case, so "[targets]" and "[Targets]" both start the
                    // Targets section.
                    if (BlockHeaders2Types.ContainsKey(bits[0]))
                    {
                        // this logic ensures that if a block appears more than once will generate an error
                        currentBlock = BlockHeaders2Types[bits[0]];
                        if (blocksFound.Contains(currentBlock))
                            throw new RalnedexException(string.Format("Duplicate section \"{0}\".", bits[0]));
                        blocksFound.Add(currentBlock);

                        // Resetting here makes the next non-empty line the column-name row of the
                        // new section.
                        lineNumber = -1;
                        continue;
                    }

                    lineNumber += 1;

                    // first row in each block will be the column names, not data
                    if (lineNumber == 0)
                    {
                        // The column assignment built here is reused for every data row in this
                        // section until another section header appears.
                        if (currentBlock == ManifestBlockType.Probes)
                        {
                            probeColumnAssignment = ManifestHelper.GetManifestColumnAssignment(manifestName, bits, ProbeColumnNames, ProbeColumnRequired);
                        }
                        else if (currentBlock == ManifestBlockType.Targets)
                        {
                            // Maps the alternative header spellings "Target Sequence" and
                            // "TargetAlignment" (any case) onto the names in TargetColumnNames
                            // before assignment, so either spelling is accepted.
                            for (int i = 0; i < bits.Length; ++i)
                            {
                                if (String.Compare(bits[i], "Target Sequence", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    bits[i] = "Sequence";
                                }
                                if (String.Compare(bits[i], "TargetAlignment", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    bits[i] = "Target Alignment";
                                }
                            }
                            targetColumnAssignment = ManifestHelper.GetManifestColumnAssignment(manifestName, bits, TargetColumnNames, TargetColumnRequired);
                        }
                        else if (currentBlock == ManifestBlockType.Intervals)
                        {
                            // Maps "Target Start"/"Target Stop" (any case) onto "Start"/"Stop" so
                            // both header styles resolve against IntervalColumnNames.
                            for (int i = 0; i < bits.Length; ++i)
                            {
                                if (bits[i].ToLowerInvariant() == "target start")
                                {
                                    bits[i] = "Start";
                                }
                                if (bits[i].ToLowerInvariant() == "target stop")
                                {
                                    bits[i] = "Stop";
                                }
                            }
                            intervalColumnAssignment = ManifestHelper.GetManifestColumnAssignment(manifestName, bits, IntervalColumnNames, IntervalColumnRequired);
                        }
                        // Read the build id from the header.
                        else if (currentBlock == ManifestBlockType.Header)
                        {
                            // Header lines have no column row: each one is a key/value pair, and
                            // only the Manifest and BuildID keys (any case) are kept. Other keys
                            // and single-field lines are ignored.
                            if (bits.Length > 1)
                            {
                                switch (bits[0].ToLowerInvariant())
                                {
                                    case "manifest":
                                        manifest.HeaderSection.Manifest = bits[1];
                                        break;
                                    case "buildid":
                                        manifest.HeaderSection.BuildID = bits[1];
                                        break;
                                }
                            }
                            // Resetting keeps lineNumber at 0 for the next line too, so every line
                            // in [Header] comes back through this branch instead of the data-row
                            // switch.
                            lineNumber = -1;
                        }
                    }
                    else
                    {
                        // Reached only for rows after a column row in the Probes, Targets or
                        // Intervals sections, or for rows outside any section.
                        switch (currentBlock)
                        {
                            case ManifestBlockType.Probes:
                                {
                                    try
                                    {
                                        // Missing columns hold negative indices and do not raise
                                        // the maximum, so this checks that the row reaches the
                                        // rightmost column the header actually declared.
                                        if (bits.Length <= probeColumnAssignment.Max()) throw new RalnedexException("Not enough fields.");
                                        var probeSet = new ProbeSet()
                                        {
                                            LocusID = ManifestHelper.GetColumn(bits, probeColumnAssignment, 0),
                                        };
                                        if (probeColumnAssignment[1] >= 0) probeSet.Species = ManifestHelper.GetColumn(bits, probeColumnAssignment, 1);
                                        if (probeColumnAssignment[2] >= 0) probeSet.BuildID = ManifestHelper.GetColumn(bits, probeColumnAssignment, 2);
                                        if (probeColumnAssignment[3] >= 0) probeSet.SubmittedSequence = ManifestHelper.GetColumn(bits, probeColumnAssignment, 3);
                                        if (probeColumnAssignment[4] >= 0) probeSet.Chromosome = ManifestHelper.GetColumn(bits, probeColumnAssignment, 4);
                                        if (probeColumnAssignment[5] >= 0) probeSet.StartPosition = Int32.Parse(ManifestHelper.GetColumn(bits, probeColumnAssignment, 5));
                                        if (probeColumnAssignment[6] >= 0) probeSet.EndPosition = Int32.Parse(ManifestHelper.GetColumn(bits, probeColumnAssignment, 6));
                                        if (probeColumnAssignment[7] >= 0) probeSet.SubmittedSequenceReverseStrand = ManifestHelper.DidYouMeanReverse(ManifestHelper.GetColumn(bits, probeColumnAssignment, 7));
                                        // The ULSO and DLSO columns are required. Read1Tag holds
                                        // the reverse complement of the DLSO text, upper-cased;
                                        // for example "acg" becomes "CGT".
                                        probeSet.Read2Tag = ManifestHelper.GetColumn(bits, probeColumnAssignment, 8).ToUpperInvariant();
                                        probeSet.Read1Tag = SequenceUtilities.GetReverseComplement(ManifestHelper.GetColumn(bits, probeColumnAssignment, 9)).ToUpperInvariant();
                                        if (probeColumnAssignment[10] >= 0) probeSet.ReverseStrand = ManifestHelper.DidYouMeanReverse(ManifestHelper.GetColumn(bits, probeColumnAssignment, 10));
                                        // Gene ID is also range-checked against the row, although
                                        // the Max check above already covers it when the column is
                                        // present.
                                        if (probeColumnAssignment[11] >= 0 && probeColumnAssignment[11] < bits.Length) probeSet.GeneId = ManifestHelper.GetColumn(bits, probeColumnAssignment, 11);

                                        probes.Add(probeSet);
                                        // The dictionary is filled only after every field parsed,
                                        // so a failing row leaves no partial probe behind.
                                        probeDictionary[probeSet.LocusID] = probeSet;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure in the row, including Int32.Parse on the
                                        // positions, is reported as a syntax error naming the raw
                                        // line.
                                        throw new RalnedexException("Syntax error in [Probes] section of manifest file. " +
                                            string.Format("Invalid line '{0}', detailed exception: {1}", line, ex));
                                    }
                                }
                                break;
                            case ManifestBlockType.Targets:
                                {
                                    try
                                    {
                                        // The required-if-exists table counts Species, Build ID
                                        // and Full Amplicon Sequence toward the minimum field
                                        // count only when the header declared them; Target
                                        // Alignment and the clip columns are checked separately
                                        // below.
                                        if (bits.Length <= ManifestHelper.GetMaximumRequiredColumnIndex(targetColumnAssignment, TargetColumnRequiredIfExists)) throw new RalnedexException("Not enough fields.");

                                        string idA = ManifestHelper.GetColumn(bits, targetColumnAssignment, 0);
                                        string idB = ManifestHelper.GetColumn(bits, targetColumnAssignment, 1);
                                        string targetNum = ManifestHelper.GetColumn(bits, targetColumnAssignment, 2);

                                        // Probe IDs are validated only when some probes were
                                        // already read. If [Targets] comes before [Probes], or no
                                        // probes exist, unknown IDs pass and the target's probes
                                        // stay null.
                                        if ((probeDictionary.Any()) && (!probeDictionary.ContainsKey(idA)))
                                            throw new RalnedexException(string.Format("Probe ID {0} present in [Targets] block but not listed in [Probes]", idA));

                                        if ((probeDictionary.Any()) && (!probeDictionary.ContainsKey(idB)))
                                            throw new RalnedexException(string.Format("Probe ID {0} present in [Targets] block but not listed in [Probes]", idB));

                                        var target = new ProbeSetTarget();
                                        // Naming example: TargetA "P1", TargetB "P1" with an empty
                                        // Target Number gives "P1"; with number "2" it gives
                                        // "P1.2"; TargetA "P1", TargetB "P2" and number "1" gives
                                        // "P1.P2.1".
                                        if (idA == idB)
                                        {
                                            target.Name = targetNum.Length == 0 ? idA : $"{idA}.{targetNum}";
                                        }
                                        else
                                        {
                                            target.Name = $"{idA}.{idB}.{targetNum}";
                                        }
                                        target.Manifest = manifest;
                                        target.ProbeA = probeDictionary.ContainsKey(idA) ? probeDictionary[idA] : null;
                                        target.ProbeB = probeDictionary.ContainsKey(idB) ? probeDictionary[idB] : null;
                                        // An empty Target Number defaults the index to 1; any
                                        // other text must parse as an integer or the row fails.
                                        target.Index = targetNum.Length == 0 ? 1 : Int32.Parse(targetNum);
                                        if (target.ProbeA != null) target.ProbeA.Targets.Add(target);
                                        // When both IDs name the same probe, the target is added
                                        // to that probe's list only once.
                                        if ((target.ProbeB != null) && (target.ProbeA != target.ProbeB)) target.ProbeB.Targets.Add(target);
                                        target.Chromosome = ManifestHelper.GetColumn(bits, targetColumnAssignment, 5);
                                        target.StartPosition = Int32.Parse(ManifestHelper.GetColumn(bits, targetColumnAssignment, 6));
                                        target.EndPosition = Int32.Parse(ManifestHelper.GetColumn(bits, targetColumnAssignment, 7));
                                        target.ReverseStrand = ManifestHelper.DidYouMeanReverse(ManifestHelper.GetColumn(bits, targetColumnAssignment, 8));
                                        target.Sequence = ManifestHelper.GetColumn(bits, targetColumnAssignment, 9).ToUpperInvariant();

                                        // Species and Build ID are optional, so they are read only
                                        // when the header has them and the row is long enough.
                                        if (targetColumnAssignment[3] >= 0 && targetColumnAssignment[3] < bits.Length) target.Species = ManifestHelper.GetColumn(bits, targetColumnAssignment, 3);
                                        if (targetColumnAssignment[4] >= 0 && targetColumnAssignment[4] < bits.Length) target.BuildID = ManifestHelper.GetColumn(bits, targetColumnAssignment, 4);

                                        // Target Alignment Optional Column
                                        if (targetColumnAssignment[10] >= 0 && targetColumnAssignment[10] < bits.Length)
                                        {
                                            // An empty alignment cell leaves ReferenceAlignment
                                            // null, which switches the length check below to the
                                            // plain interval comparison.
                                            string targetAlignColumn = ManifestHelper.GetColumn(bits, targetColumnAssignment, 10);
                                            if (!string.IsNullOrEmpty(targetAlignColumn))
                                                target.ReferenceAlignment = ManifestAlignment.ParseTargetAlignment(targetAlignColumn);
                                        }

                                        // Soft Clip Read Optional Columns
                                        var clipColumnIndices = new ArraySegment<int>(targetColumnAssignment, 11, 3);
                                        // The three clip columns (slots 11–13) are treated as a
                                        // set; a partial set raises an error naming the target.
                                        // When they are read, both clip distances must parse as
                                        // integers.
                                        if (clipColumnIndices.Any(colNameIndex => colNameIndex >= 0) && clipColumnIndices.Any(colNameIndex => colNameIndex < bits.Length))
                                        {
                                            if (!clipColumnIndices.All(colNameIndex => colNameIndex >= 0) && clipColumnIndices.All(colNameIndex => colNameIndex <= bits.Length))
                                            {
                                                throw new RalnedexException($"Error reading {target.Name}: " +
                                                    "The columns 'Clip Read Direction', 'Clip Upstream', 'Clip Downstream' must either all be specified or unspecified.");
                                            }
                                            target.SoftClipReadDirection = ManifestHelper.GetColumn(bits, targetColumnAssignment, 11);
                                            target.SoftClipUpstream = int.Parse(ManifestHelper.GetColumn(bits, targetColumnAssignment, 12));
                                            target.SoftClipDownstream = int.Parse(ManifestHelper.GetColumn(bits, targetColumnAssignment, 13));
                                        }

                                        // ReverseSequence is the reverse complement of the already
                                        // upper-cased Sequence.
                                        target.ReverseSequence = SequenceUtilities.GetReverseComplement(target.Sequence);

                                        // The optional Full Amplicon Sequence cell is upper-cased
                                        // so that it compares equal to the inferred sequence
                                        // regardless of case.
                                        string inputFasta = targetColumnAssignment[14] >= 0 ?
                                            ManifestHelper.GetColumn(bits, targetColumnAssignment, 14).ToUpperInvariant()
                                            : null;

                                        // With both probes known, the amplicon is inferred as
                                        // ProbeB.Read1Tag + Sequence + reverse complement of
                                        // ProbeA.Read2Tag. For example, "AAC" + "GGT" +
                                        // revcomp("TTG") = "AACGGTCAA". A supplied full sequence
                                        // must then match this exactly.
                                        if ((target.ProbeA != null) && (target.ProbeB != null))
                                        {
                                            target.FullAmpliconSequence = target.ProbeB.Read1Tag + target.Sequence + SequenceUtilities.GetReverseComplement(target.ProbeA.Read2Tag);
                                            if (inputFasta != null && target.FullAmpliconSequence != inputFasta)
                                            {
                                                throw new RalnedexException($"Provided Full Amplicon Sequence {inputFasta}" +
                                                    $" does not match the inferred {target.FullAmpliconSequence}.");
                                            }
                                        }
                                        else
                                        {
                                            // Without both probes, the full sequence must be
                                            // supplied and must contain the target Sequence
                                            // somewhere inside it.
                                            if (inputFasta != null)
                                            {
                                                target.FullAmpliconSequence = inputFasta;
                                                    if (!target.FullAmpliconSequence.Contains(target.Sequence))
                                                        throw new RalnedexException($"Full Amplicon Sequence does not contain Sequence for target {target.Name}.");
                                            }
                                            else
                                            {
                                                throw new RalnedexException($"Full Amplicon Sequence not available or cannot be inferred from Sequence and probes for target {target.Name}");
                                            }
                                        }

                                        // Only upper-case A, C, G, T and N are allowed; every part
                                        // was upper-cased above, so lower-case input still passes.
                                        if (!target.FullAmpliconSequence.All(nt => "ACGTN".Contains(nt)))
                                            throw new RalnedexException(string.Format("Invalid character seen in sequence '{0}'", target.FullAmpliconSequence));

                                        target.FullReverseSequence = SequenceUtilities.GetReverseComplement(target.FullAmpliconSequence);

                                        // Positions are inclusive; for example, Start 100 and End
                                        // 249 give a 150-base interval, so an unaligned amplicon
                                        // must be exactly 150 bases long.
                                        int chromosomeIntervalLength = target.EndPosition - target.StartPosition + 1;
                                        if (target.ReferenceAlignment == null)
                                        {
                                            if (target.FullAmpliconSequence.Length != chromosomeIntervalLength)
                                                throw new RalnedexException($"Amplicon start and end positions don't match sequence length for target {idA}.{idB}.{targetNum}\n" +
                                                    $"Amplicon length {target.FullAmpliconSequence.Length}, chromosome interval length {chromosomeIntervalLength}");
                                        }
                                        else
                                        {
                                            // With an alignment, the amplicon length must equal
                                            // the alignment's read span, and its reference span
                                            // must equal the interval length. This lets insertions
                                            // or deletions make the sequence length differ from
                                            // End − Start + 1.
                                            int targetSeqLength = target.FullAmpliconSequence.Length;
                                            if (targetSeqLength != target.ReferenceAlignment.GetReadSpan())
                                                throw new RalnedexException($"Optional TargetAlignment field implies a target length of {target.ReferenceAlignment.GetReadSpan()}, " +
                                                    $"but the target sequence length is {targetSeqLength}");

                                            int targetRefSpan = (int)target.ReferenceAlignment.GetReferenceSpan();
                                            if (targetRefSpan != chromosomeIntervalLength)
                                                throw new RalnedexException($"Amplicon start and end positions don't match sequence length and alignment for target {target.Name}\n" +
                                                    $"Observed amplicon reference span: {targetRefSpan}. Expected reference span: {chromosomeIntervalLength}");
                                        }


                                        targets.Add(target);

                                        // The target is already in the list, but the exception
                                        // aborts the whole load, so a duplicate name never reaches
                                        // the returned manifest.
                                        if (targetDictionary.ContainsKey(target.Name))
                                            throw new RalnedexException(string.Format("Target '{0}' is duplicated!", target.Name));
                                        targetDictionary[target.Name] = target;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Unlike the other sections, this message also names the
                                        // manifest.
                                        throw new RalnedexException($"Syntax error in [Targets] section of manifest file {manifestName}. " +
                                            $"Invalid line '{line}', detailed exception: {ex}");
                                    }
                                }
                                break;
                            case ManifestBlockType.Intervals:
                                {
                                    try
                                    {
                                        // All three interval columns are required, so any row
                                        // shorter than the rightmost assigned index fails.
                                        if (intervalColumnAssignment.Max() >= bits.Length)
                                        {
                                            throw new RalnedexException("Not enough fields.");
                                        }
                                        var chromosome = bits[intervalColumnAssignment[0]];
                                        var startPosition = int.Parse(bits[intervalColumnAssignment[1]]);
                                        var endPosition = int.Parse(bits[intervalColumnAssignment[2]]); // treat this as inclusive
                                        if (!intervalDictionary.ContainsKey(chromosome))
                                        {
                                            intervalDictionary[chromosome] = new List<Interval>();
                                        }
                                        // Intervals are grouped by chromosome name exactly as
                                        // written; grouping is case-sensitive because the
                                        // dictionary uses the default comparer.
                                        intervalDictionary[chromosome].Add(new Interval(startPosition, endPosition));
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new RalnedexException("Syntax error in [Intervals] section of manifest file. " +
                                            string.Format("Invalid line '{0}', detailed exception: {1}", line, ex));
                                    }
                                }
                                break;
                            // Rows that come before any section header are skipped here; the first
                            // such row falls through the column-row branch without matching any
                            // section.
                            default:
                                continue;
                        }
                    }
                }
            }

            manifest.Probes = probes.ToArray();
            manifest.Targets = targets.ToArray();
            // A manifest with probes or intervals but no target rows is rejected.
            if (manifest.Targets.Length <= 0)
            {
                throw new RalnedexException($"Manifest file {manifestName}: [Targets] section is missing or empty");
            }
            // Merge intervals
            manifest.Intervals = new Dictionary<string, List<Interval>>();
            // Each chromosome's list is replaced by its merged intervals; chromosomes with no
            // interval rows are absent from the result.
            foreach (var chromosomeIntervalsPair in intervalDictionary)
            {
                manifest.Intervals[chromosomeIntervalsPair.Key] = chromosomeIntervalsPair.Value.GetMergedIntervals().ToList();
            }

            // do this at the end so that we can query the Targets property
            VerifyAndCopyBuildIdFields(manifest);

            return manifest;
        }

        /// <summary>
        /// Writes the same four-section layout the loader reads. Each section is followed by a
        /// blank line, and optional columns are written only when at least one record has a value
        /// for them.
        /// </summary>
        public static void WriteAmpliconManifest(AmpliconManifest manifest, StreamWriter outputStream, Dictionary<string, string> extraHeader = null)
        {
            // Target rows are written from ProbeA/ProbeB LocusIDs, so manifests without probes are
            // refused up front.
            if ((manifest.Probes == null) || (!manifest.Probes.Any()))
                throw new NotImplementedException("Writing manifests without probes is not supported.");

            // Each flag lines up with ProbeColumnNames by index. The required ID, ULSO and DLSO
            // columns are always written; only Species, Build ID, Submitted Sequence and Gene ID
            // are switched on by the data.
            bool[] writeProbeColumn = { true, false, false, false, false, false, false, false, true, true, false, false };
            writeProbeColumn[1] = manifest.Probes.Any(probeset => !String.IsNullOrEmpty(probeset.Species));
            writeProbeColumn[2] = manifest.Probes.Any(probeset => !String.IsNullOrEmpty(probeset.BuildID));
            writeProbeColumn[3] = manifest.Probes.Any(probeset => !String.IsNullOrEmpty(probeset.SubmittedSequence));
            writeProbeColumn[11] = manifest.Probes.Any(probeset => !String.IsNullOrEmpty(probeset.GeneId));

            // One flag drives all three clip columns together, matching the loader's rule that
            // they appear as a set.
            var clippingInfoNeeded = manifest.Targets.Any(target => !String.IsNullOrEmpty(target.SoftClipReadDirection));

            // Each flag lines up with TargetColumnNames by index, starting from the same required
            // columns the loader demands.
            bool[] writeTargetColumn = { true, true, true, false, false, true, true, true, true, true, false, false, false, false, false };
            writeTargetColumn[3] = manifest.Targets.Any(target => !String.IsNullOrEmpty(target.Species));
            writeTargetColumn[4] = manifest.Targets.Any(target => !String.IsNullOrEmpty(target.BuildID));
            writeTargetColumn[10] = manifest.Targets.Any(target => target.ReferenceAlignment != null && target.ReferenceAlignment.Count > 0);
            writeTargetColumn[11] = clippingInfoNeeded;
            writeTargetColumn[12] = clippingInfoNeeded;
            writeTargetColumn[13] = clippingInfoNeeded;
            // The Full Amplicon Sequence flag is set when some target lacks a probe, since such
            // targets can only be loaded with that column.
            writeTargetColumn[14] = manifest.Targets.Any(target => target.ProbeA == null || target.ProbeB == null);

            bool[] writeIntervalColumn = { true, true, true };

            outputStream.WriteLine("[Header]");

            // Tracks header keys already written so that extra header entries cannot repeat
            // Manifest, BuildID or one another.
            var extraKeys = new HashSet<string>(IgnoreCharactersComparer.WordCaseComparer);
            if (!String.IsNullOrEmpty(manifest.HeaderSection.Manifest))
            {
                outputStream.WriteLine($"Manifest\t{manifest.HeaderSection.Manifest}");
                extraKeys.Add("Manifest");
            }
            if (!String.IsNullOrEmpty(manifest.HeaderSection.BuildID))
            {
                outputStream.WriteLine($"BuildID\t{manifest.HeaderSection.BuildID}");
                extraKeys.Add("BuildID");
            }
            // Extra entries are written in the dictionary's enumeration order after the standard
            // keys.
            if (extraHeader != null)
            {
                foreach (var kvp in extraHeader)
                {
                    if (extraKeys.Contains(kvp.Key))
                    {
                        throw new RalnedexException($"Header key is duplicated in extra header arguments. " +
                            $"key = {kvp.Key}");
                    }
                    outputStream.WriteLine($"{kvp.Key}\t{kvp.Value}");
                    extraKeys.Add(kvp.Key);
                }
            }
            // The blank line ends the section; the loader skips empty lines, so the layout reads
            // back the same way.
            outputStream.WriteLine("");

            outputStream.WriteLine("[Probes]");
            // The indexed Where keeps only names whose flag is set, so header and rows use the
            // same column selection.
            outputStream.WriteLine(string.Join("\t", ProbeColumnNames.Where((colName, colIndex) => writeProbeColumn[colIndex])));
            foreach (var probe in manifest.Probes)
            {
                // Values are in ProbeColumnNames order. The DLSO slot reverse-complements Read1Tag
                // again, giving back the text the loader read.
                var probeContents = new[]
                {
                    probe.LocusID,
                    probe.Species,
                    probe.BuildID,
                    probe.SubmittedSequence,
                    probe.Chromosome,
                    probe.StartPosition.ToString(),
                    probe.EndPosition.ToString(),
                    probe.SubmittedSequenceReverseStrand ? "-" : "+",
                    probe.Read2Tag,
                    SequenceUtilities.GetReverseComplement(probe.Read1Tag),
                    probe.ReverseStrand ? "-" : "+",
                    probe.GeneId
                };
                // Columns switched off are dropped by the same index filter used for the header
                // row.
                outputStream.WriteLine(string.Join("\t", probeContents.Where((colContent, colIndex) => writeProbeColumn[colIndex])));
            }
            outputStream.WriteLine("");

            outputStream.WriteLine("[Targets]");
            outputStream.WriteLine(string.Join("\t", TargetColumnNames.Where((colName, colIndex) => writeTargetColumn[colIndex])));
            foreach (var target in manifest.Targets)
            {
                // Values are in TargetColumnNames order, and SoftClipUpstream/Downstream are
                // written as their integer text.
                var targetContents = new[]
                {
                    target.ProbeA.LocusID,
                    target.ProbeB.LocusID,
                    target.Index.ToString(),
                    target.Species,
                    target.BuildID,
                    target.Chromosome,
                    target.StartPosition.ToString(),
                    target.EndPosition.ToString(),
                    target.ReverseStrand ? "-" : "+",
                    target.Sequence,
                    target.ReferenceAlignment?.ToString(),
                    target.SoftClipReadDirection,
                    target.SoftClipUpstream.ToString(),
                    target.SoftClipDownstream.ToString()
                };
                outputStream.WriteLine(string.Join("\t", targetContents.Where((colContent, colIndex) => writeTargetColumn[colIndex])));
            }
            outputStream.WriteLine("");

            // The Intervals section is written only when the manifest has at least one chromosome
            // entry.
            if (manifest.Intervals.Any())
            {
                // All interval columns are flagged on, so this test always passes once intervals
                // exist.
                if (writeIntervalColumn.Any(writeCol => writeCol))
                {
                    outputStream.WriteLine("[Intervals]");
                    outputStream.WriteLine(string.Join("\t", IntervalColumnNames.Where((colName, colIndex) => writeIntervalColumn[colIndex])));
                    foreach (var chromosomeIntervalsPair in manifest.Intervals)
                    {
                        string chromosome = chromosomeIntervalsPair.Key;
                        foreach (Interval interval in chromosomeIntervalsPair.Value)
                        {
                            var intervalContents = new[]
                            {
                                chromosome,
                                interval.OneBasedStart.ToString(),
                                interval.OneBasedEnd.ToString()
                            };
                            outputStream.WriteLine(string.Join("\t", intervalContents.Where((colContent, colIndex) => writeIntervalColumn[colIndex])));
                        }
                    }
                }
            }
        }

        /// <summary>Generate a pseudogenome to represent this manifest.</summary>
        ///
        /// <param name="manifest">The manifest to generate.</param>
        /// <param name="referenceSequenceFolder">Reference folder in which to write output.</param>
        /// <param name="numPaddingBases">Number of bases to pad between blocks with.</param>
        /// <param name="createPositionMapping">If true, populate the PositionMapping dictionary in the manifest.</param>
        public static void GeneratePseudogenome(AmpliconManifest manifest, string referenceSequenceFolder, int numPaddingBases, bool createPositionMapping = true)
        {
            // Building the sequence also sets each target's ConcatenatedOffset and the manifest's
            // PseudogenomeLength, which the position mapping below relies on.
            string pseudogenomeSequence = GeneratePseudogenomeSequence(manifest, numPaddingBases);
            const string fastaExtension = ".fa";
            using (
                var fileWriter =
                    new FastaWriter(new FileLocation(Path.Combine(referenceSequenceFolder,
                        string.Format("{0}{1}", manifest.Name, fastaExtension)))))
            {
                // The file is named after the full manifest name plus ".fa", while the FASTA entry
                // name drops the manifest name's extension.
                fileWriter.WriteEntry(Path.GetFileNameWithoutExtension(manifest.Name), pseudogenomeSequence);
            }
            // Pass false to skip the mapping, which creates one dictionary entry per target base.
            if (createPositionMapping)
            {
                CreatePositionMapping(ref manifest);
            }
        }

        /// <summary>Create the mapping between the chromosome/position and the concatenated offsets.</summary>
        ///
        /// <param name="manifest">Manifest for which to create the mapping.</param>
        public static void CreatePositionMapping(ref AmpliconManifest manifest)
        {
            // Replaces any previous mapping. It reads ConcatenatedOffset, so
            // GeneratePseudogenomeSequence must already have run on these targets.
            manifest.PositionMapping = new Dictionary<string, int>();
            foreach (var target in manifest.Targets)
            {
                // EndPosition is inclusive, so 100..104 maps 100..104.
                int targetLength = target.EndPosition - target.StartPosition + 1;
                for (int i = 0; i < targetLength; i++)
                {
                    // Keys look like "chr1:100". For a target covering chr1 100..104 with offset
                    // 10, "chr1:100" maps to 10 and "chr1:104" maps to 14. Overlapping targets
                    // overwrite shared keys, so the later target in Targets order wins.
                    string posKey = string.Format("{0}:{1}", target.Chromosome, target.StartPosition + i);
                    manifest.PositionMapping[posKey] = target.ConcatenatedOffset + i;
                }
            }
        }

        public static string GeneratePseudogenomeSequence(AmpliconManifest manifest, int numPaddingBases)
        {
            // Builds a run of numPaddingBases N characters; zero or a negative count gives an
            // empty separator.
            string paddingString = "";
            for (int k = 0; k < numPaddingBases; k++)
            {
                paddingString += "N";
            }

            var blocks = new List<ReferenceSequenceBlock>();
            foreach (var target in manifest.Targets)
            {
                blocks.Add(new ReferenceSequenceBlock(target));
            }

            // The order comes from ReferenceSequenceBlock's own comparison; the merge below only
            // joins neighbours in that order.
            blocks.Sort();

            // combine blocks where appropriate
            int i = 0;
            // After a merge, i stays put so the grown block can absorb further overlapping
            // neighbours before the loop moves on.
            while (i < blocks.Count - 1)
            {
                ReferenceSequenceBlock currentBlock = blocks[i];
                ReferenceSequenceBlock nextBlock = blocks[i + 1];

                // only combine blocks where they are both amplified
                // and where they overlap
                if ((!currentBlock.IsReferenceAlignment) && (!nextBlock.IsReferenceAlignment) &&
                    (currentBlock.Chromosome == nextBlock.Chromosome) && (currentBlock.EndPosition >= nextBlock.StartPosition))
                {
                    currentBlock.AssimilateBlock(nextBlock);
                    // The absorbed block is removed, so its targets are placed through the
                    // surviving block's target lists.
                    blocks.Remove(nextBlock);
                }
                else
                {
                    ++i;
                }
            }

            var outputFasta = new StringBuilder();
            int currentOffset = 0;
            foreach (var block in blocks)
            {
                // Padding goes before every block and once more at the end. With padding 10 and
                // two 150-base blocks, the blocks start at offsets 10 and 170 and the total length
                // is 330.
                outputFasta.Append(paddingString);
                currentOffset += paddingString.Length;
                outputFasta.Append(block.Sequence);

                for (int j = 0; j < block.Targets.Count; ++j)
                {
                    // A target's offset is the block's start in the output plus the target's start
                    // within the block.
                    block.Targets[j].ConcatenatedOffset = currentOffset + block.TargetStartPositions[j];
                }
                currentOffset += block.Sequence.Length;
            }

            // terminating bit
            outputFasta.Append(paddingString);
            string sequenceString = outputFasta.ToString();
            // The manifest stores the full length, including the leading and trailing padding.
            manifest.PseudogenomeLength = sequenceString.Length;
            return sequenceString;
        }

        /// <summary>
        /// Verifies BuildIDs match and copies the build ID from the manifest header to the probe sets/targets.
        /// </summary>
        static void VerifyAndCopyBuildIdFields(AmpliconManifest manifest)
        {
            // Only targets are visited: a missing target build ID is filled from the header, and
            // both set but different (ignoring case) is an error.
            foreach (var target in manifest.Targets)
            {
                if (!string.IsNullOrEmpty(target.BuildID)
                    || !string.IsNullOrEmpty(manifest.HeaderSection.BuildID))
                {
                    // When only the target has a build ID, it is left unchanged and the header
                    // stays empty.
                    if (string.IsNullOrEmpty(target.BuildID) && !string.IsNullOrEmpty(manifest.HeaderSection.BuildID))
                    {
                        target.BuildID = manifest.HeaderSection.BuildID;
                    }
                    else if (!string.IsNullOrEmpty(target.BuildID)
                        && !string.IsNullOrEmpty(manifest.HeaderSection.BuildID)
                        && !target.BuildID.Equals(manifest.HeaderSection.BuildID, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new RalnedexException($"Error in manifest file: Reference build for target \"{target.Name}\" does not match the one in header.");
                    }
                }
            }
        }

        /// <summary>
        /// Section headers must be the first tab field of a line; matching ignores case.
        /// </summary>
        private static readonly Dictionary<string, ManifestBlockType> BlockHeaders2Types = new Dictionary<string, ManifestBlockType>(StringComparer.OrdinalIgnoreCase)
        {
            { "[probes]", ManifestBlockType.Probes },
            { "[targets]", ManifestBlockType.Targets },
            { "[header]", ManifestBlockType.Header },
            { "[intervals]", ManifestBlockType.Intervals }
        };

        /// <summary>
        /// The position of each name is the slot index the parser and writer use, for example 8 for
        /// ULSO and 9 for DLSO.
        /// </summary>
        private static readonly string[] ProbeColumnNames =
        {
            "Target ID", "Species", "Build ID", "Submitted Sequence", "Chromosome", "Start Position", "End Position",
            "Strand", "ULSO Sequence", "DLSO Sequence", "Probe Strand", "Gene ID"
        };

        /// <summary>
        /// Passed with the names to the column assignment helper; slots marked true are the probe
        /// columns a header must contain.
        /// </summary>
        private static readonly bool[] ProbeColumnRequired = { true, false, false, false, false, false, false, false, true, true, false, false };

        private static readonly string[] TargetColumnNames =
        {
            "TargetA", "TargetB", "Target Number", "Species", "Build ID", "Chromosome", "Start Position", "End Position",
            "Probe Strand", "Sequence", "Target Alignment", "Clip Read Direction", "Clip Upstream", "Clip Downstream",
            "Full Amplicon Sequence"
        };

        /// <summary>
        /// The target columns a header must always contain: both IDs, target number, chromosome,
        /// positions, strand and sequence.
        /// </summary>
        private static readonly bool[] TargetColumnRequired = { true, true, true, false, false, true, true, true, true, true, false, false, false, false, false };

        /// <summary>
        /// Used for the per-row minimum field count. Here Species, Build ID and Full Amplicon
        /// Sequence also count when present, while alignment and clip columns are range-checked
        /// where they are read.
        /// </summary>
        private static readonly bool[] TargetColumnRequiredIfExists = { true, true, true, true, true, true, true, true, true, true, false, false, false, false, true };

        /// <summary>
        /// Alternative spellings "Target Start"/"Target Stop" are renamed to these names before
        /// assignment.
        /// </summary>
        private static readonly string[] IntervalColumnNames = { "Chromosome", "Start", "Stop" };

        private static readonly bool[] IntervalColumnRequired = { true, true, true };
    }
}
