/*
 * Parses a tab-separated targeted RNA manifest into an AmpliconManifest of probe sets and the
 * targets they amplify. The path overload opens the file and passes its name and stream to the
 * stream overload, which reads line by line and switches between header, probe and target sections
 * on bracketed marker lines. Probe rows are checked and indexed by Assay ID before target rows can
 * refer to them, so the [Probes] section must come before [Targets] in the file. Each target row
 * is linked to one or two probes and checked against their oligo sequences. The method throws
 * RalnedexException on the first bad row, or if either section is empty after the whole stream is
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Belvador.SequencingFiles;

namespace Belvador.Manifests.AmpliconManifest
{
    public static class TargetedRnaManifestHelper
    {
        /// <summary>
        /// Uses the file name without its directory as the manifest name in every error message.
        /// The file is opened read-only, and the using block closes it once parsing returns or
        /// throws.
        /// </summary>
        public static AmpliconManifest LoadTruSeqTargetedRnaManifest(string filePath)
        {
            var manifestName = Path.GetFileName(filePath);
            using (var inputStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                return LoadTruSeqTargetedRnaManifest(manifestName, inputStream);
            }
        }

        /// <summary>
        /// Fills four lookups keyed by Assay ID while streaming rows, then copies the lists into
        /// the manifest at the end. The StreamReader below is disposed at the end of parsing, and
        /// disposing it also closes inputStream.
        /// </summary>
        public static AmpliconManifest LoadTruSeqTargetedRnaManifest(string manifestName, Stream inputStream)
        {
            var manifest = new AmpliconManifest { Name = manifestName };

            // Holds the probe set for each Assay ID so that target rows can resolve both their A
            // and B probes.
            var assayIdToProbe = new Dictionary<string, ProbeSet>();
            var allProbes = new List<ProbeSet>();
            var allTargets = new List<ProbeSetTarget>();
            // Keyed by the derived target name, not the raw Assay ID; it is used only to reject
            // duplicate targets.
            var assayIdToTarget = new Dictionary<string, ProbeSetTarget>();
            // Holds gene, transcript and exon data per Assay ID; a target row's Assay ID must be
            // in here.
            var assayIdToData = new Dictionary<string, TargetedRnaSeqData>();

            // The probe rows below read from probeColumnAssignment by position, so this order must
            // not change: 0 gene, 1 transcript, 2 assay, 3 and 4 exons, 5 ULSO, 6 DLSO.
            string[] KnownProbeColumns = new string[]
            {
                "Gene Name",
                "Transcript ID",
                "Assay ID",
                "Left Exon",
                "Right Exon",
                "ULSO Sequence",
                "DLSO Sequence",
            };
            // All seven probe columns are marked required, one flag per entry in
            // KnownProbeColumns.
            bool[] RequiredProbeColumns = { true, true, true, true, true, true, true };
            int[] probeColumnAssignment = new int[KnownProbeColumns.Length];

            // Positions here are also hard-coded below: 0 assay, 1 Target B, 2 sequence, 3 number,
            // 4 alignment, 5 to 8 the genomic coordinates and strand.
            string[] KnownTargetColumns = new string[]
            {
                "Assay ID",
                "Target B",
                "Target Sequence",
                "Target Number",
                "Target Alignment",
                "Chromosome",
                "Start Position",
                "End Position",
                "Probe Strand",
            };
            // Only Assay ID and Target Sequence are marked required. The code below treats an
            // assignment of -1 as a column that is not present.
            bool[] RequiredTargetColumns = { true, false, true, false, false, false, false, false, false };
            int[] targetColumnAssignment = new int[KnownTargetColumns.Length];

            using (var reader = new StreamReader(inputStream))
            {
                // Starting at -1 means the first non-empty row after a section marker becomes row
                // 0, which is read as that section's column header.
                int currentLine = -1;
                var currentBlock = ManifestBlockType.None;
                while (true)
                {
                    var currentString = reader.ReadLine();
                    if (currentString == null)
                        break;

                    if (currentString.Length == 0)
                        continue;

                    // Section markers must be exactly equal to the first tab-separated cell, so
                    // the comparison is case-sensitive.
                    string[] splitString = currentString.Split('\t');

                    if (splitString[0] == "[Header]")
                    {
                        currentBlock = ManifestBlockType.Header;
                        currentLine = -1;
                        continue;
                    }

                    if (splitString[0] == "[Probes]")
                    {
                        currentBlock = ManifestBlockType.Probes;
                        currentLine = -1;
                        continue;
                    }

                    if (splitString[0] == "[Targets]")
                    {
                        currentBlock = ManifestBlockType.Targets;
                        currentLine = -1;
                        continue;
                    }

                    // Only non-empty, non-marker rows are counted. Rows under [Header] or before
                    // any marker fall through both switches and are ignored.
                    currentLine++;
                    if (currentLine == 0)
                    {
                        switch (currentBlock)
                        {
                            case ManifestBlockType.Probes:
                                probeColumnAssignment = ManifestHelper.GetManifestColumnAssignment(manifestName, splitString, KnownProbeColumns, RequiredProbeColumns);
                                break;
                            case ManifestBlockType.Targets:
                                // A header named "Target A" (in any case) is renamed to "Assay
                                // ID", so either name fills column slot 0.
                                for (int i = 0; i < splitString.Length; i++)
                                {
                                    if (String.Compare(splitString[i], "Target A", StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        splitString[i] = "Assay ID";
                                    }
                                }
                                targetColumnAssignment = ManifestHelper.GetManifestColumnAssignment(manifestName, splitString, KnownTargetColumns, RequiredTargetColumns);
                                break;
                        }
                        continue;
                    }

                    TargetedRnaSeqData currentData;

                    switch (currentBlock)
                    {
                        case ManifestBlockType.Probes:
                            // Slot 2 is the Assay ID column, which keys every lookup for this
                            // probe.
                            string assayID = splitString[probeColumnAssignment[2]];

                            if (String.IsNullOrEmpty(assayID))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Missing or empty Assay ID");
                            }

                            // An Assay ID must be unique within the probes section. Targets refer
                            // to probes by this ID through both assayIdToData and assayIdToProbe.
                            if (assayIdToData.ContainsKey(assayID))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Assay ID {assayID} occurs multiple times in the [Probes] block");
                            }

                            currentData = new TargetedRnaSeqData()
                            {
                                GeneName = splitString[probeColumnAssignment[0]],
                                TranscriptID = splitString[probeColumnAssignment[1]],
                                LeftExon = splitString[probeColumnAssignment[3]],
                                RightExon = splitString[probeColumnAssignment[4]]
                            };

                            if (String.IsNullOrEmpty(currentData.GeneName))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Gene name is empty for Assay ID {assayID}");
                            }

                            if (String.IsNullOrEmpty(currentData.TranscriptID))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Transcript ID is empty for Assay ID {assayID}");
                            }

                            // The exon fields may be "NA" in any case, or a non-negative integer.
                            // They are only checked here and are kept as the original strings, so
                            // they appear unchanged in the AmpliconID built later.
                            if (!currentData.LeftExon.Equals("na", StringComparison.OrdinalIgnoreCase))
                            {
                                int leftExonValue;
                                if (!Int32.TryParse(currentData.LeftExon, out leftExonValue) || leftExonValue < 0)
                                {
                                    throw new RalnedexException($"Manifest {manifestName}: Invalid value ({currentData.LeftExon}) " +
                                        $"for Left Exon associated with Assay ID {assayID}, expected integer >= 0 or NA");
                                }
                            }

                            if (!currentData.RightExon.Equals("na", StringComparison.OrdinalIgnoreCase))
                            {
                                int rightExonValue;
                                if (!Int32.TryParse(currentData.RightExon, out rightExonValue) || rightExonValue < 0)
                                {
                                    throw new RalnedexException($"Manifest {manifestName}: Invalid value ({currentData.RightExon}) " +
                                        $"for Right Exon associated with Assay ID {assayID}, expected integer >= 0 or NA");
                                }
                            }

                            // Added only after all probe fields have passed their checks, so a row
                            // that throws leaves no partial entry.
                            assayIdToData[assayID] = currentData;

                            // The ULSO becomes Read2Tag as written, upper-cased. The DLSO is
                            // upper-cased and reverse-complemented into Read1Tag; for example,
                            // DLSO "ttgca" gives "TGCAA".
                            var currentProbeSet = new ProbeSet
                            {
                                LocusID = assayID,
                                Read2Tag = splitString[probeColumnAssignment[5]].ToUpperInvariant(),
                                Read1Tag = SequenceUtilities.GetReverseComplement(splitString[probeColumnAssignment[6]].ToUpperInvariant())
                            };

                            // The empty checks run on the values after they are upper-cased and
                            // complemented.
                            if (String.IsNullOrEmpty(currentProbeSet.Read1Tag))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: DLSO Sequence is empty for Assay ID {assayID}");
                            }

                            if (String.IsNullOrEmpty(currentProbeSet.Read2Tag))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: ULSO Sequence is empty for Assay ID {assayID}");
                            }

                            allProbes.Add(currentProbeSet);
                            assayIdToProbe[currentProbeSet.LocusID] = currentProbeSet;

                            break;
                        case ManifestBlockType.Targets:
                            // A target's Assay ID must match a probe row read earlier in the
                            // stream.
                            assayID = splitString[targetColumnAssignment[0]];
                            if (!assayIdToData.TryGetValue(assayID, out currentData))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Assay ID {assayID} present in [Targets] block but not listed in [Probes]");
                            }

                            string assayIdB;


                            // Target B is optional. If the column is missing or blank, the target
                            // uses probe A for both ends.
                            if (targetColumnAssignment[1] != -1 && !String.IsNullOrEmpty(splitString[targetColumnAssignment[1]]))
                            {
                                assayIdB = splitString[targetColumnAssignment[1]];
                            }
                            else
                            {
                                assayIdB = assayID;
                            }

                            ProbeSet currentProbeA;
                            ProbeSet currentProbeB;

                            if (!assayIdToProbe.TryGetValue(assayID, out currentProbeA))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Assay ID {assayID} present in [Targets] block but not listed in [Probes]");
                            }

                            if (!assayIdToProbe.TryGetValue(assayIdB, out currentProbeB))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Assay ID {assayIdB} present in [Targets] block but not listed in [Probes]");
                            }

                            var currentTarget = new ProbeSetTarget();

                            // A blank or missing Target Number counts as 1; any value given must
                            // be an integer of at least 1.
                            int targetNumber = 1;
                            if (targetColumnAssignment[3] != -1)
                            {
                                string currentTargetNumber = splitString[targetColumnAssignment[3]];
                                if (!String.IsNullOrEmpty(currentTargetNumber))
                                {
                                    if (!Int32.TryParse(currentTargetNumber, out targetNumber) || targetNumber < 1)
                                    {
                                        throw new RalnedexException($"Manifest {manifestName}: Target number {currentTargetNumber} associated with " +
                                            $"Assay ID {assayID} must be a positive integer");
                                    }
                                }
                            }

                            // Builds the target name from its parts: Assay "A1" with Target B "A2"
                            // and number 3 gives "A1.A2.3". B is left out when it equals A, and a
                            // number of 1 is left out, so a blank number and an explicit 1 give
                            // the same name.
                            string targetName = assayID;
                            if (!assayID.Equals(assayIdB))
                            {
                                targetName += "." + assayIdB;
                            }

                            if (targetNumber > 1)
                            {
                                targetName += "." + targetNumber;
                            }

                            // Two rows that build the same name are rejected, for example two rows
                            // for "A1" that both have no Target B and no number.
                            if (assayIdToTarget.ContainsKey(targetName))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Assay ID '{targetName}' is duplicated!");
                            }

                            currentTarget.ProbeA = currentProbeA;

                            currentTarget.ProbeB = currentProbeB;
                            currentTarget.Manifest = manifest;
                            currentTarget.Name = targetName;
                            currentTarget.GeneName = currentData.GeneName;
                            currentTarget.AssayID = targetName;
                            // This joins gene, transcript, both exon strings and the target name.
                            // For example, GENE, TX1, 2, 3 and A1.A2.3 give
                            // "GENE.TX1.2.3.A1.A2.3".
                            currentTarget.AmpliconID = $"{currentData.GeneName}.{currentData.TranscriptID}.{currentData.LeftExon}.{currentData.RightExon}.{targetName}";
                            currentTarget.Index = 1;
                            currentTarget.FullAmpliconSequence = splitString[targetColumnAssignment[2]];

                            // The reverse sequence is what the ULSO check below compares against.
                            currentTarget.FullReverseSequence = SequenceUtilities.GetReverseComplement(currentTarget.FullAmpliconSequence);

                            // By default each target is its own contig, named by its AmpliconID
                            // and running from 1 to the sequence length. These values are replaced
                            // below only when a Target Alignment is given.
                            currentTarget.Chromosome = currentTarget.AmpliconID;
                            currentTarget.StartPosition = 1;
                            currentTarget.EndPosition = currentTarget.FullAmpliconSequence.Length;

                            // The target is added to probe B's list only when B is a different
                            // probe, so a single-probe target is never listed twice on the same
                            // probe.
                            currentTarget.ProbeA.Targets.Add(currentTarget);

                            if (assayID != assayIdB)
                                {
                                    currentTarget.ProbeB.Targets.Add(currentTarget);
                                }

                            // A Target Alignment also requires Chromosome, Start Position, End
                            // Position and Probe Strand (slots 5 to 8). A row without an alignment
                            // ignores those columns and keeps the default coordinates.
                            if (targetColumnAssignment[4] != -1 && !String.IsNullOrEmpty(splitString[targetColumnAssignment[4]]))
                            {
                                currentTarget.ReferenceAlignment = new CigarAlignment(splitString[targetColumnAssignment[4]]);
                                foreach (int cIndex in new int[] { 5, 6, 7, 8 })
                                {
                                    if (targetColumnAssignment[cIndex] == -1 || String.IsNullOrEmpty(splitString[targetColumnAssignment[cIndex]]))
                                    {
                                        throw new RalnedexException($"Manifest {manifestName}: Target associated with Assay ID {targetName} must provide " +
                                            $"a value for {KnownTargetColumns[cIndex]} when also specifying a value for Target Alignment");
                                    }
                                }

                                currentTarget.Chromosome = splitString[targetColumnAssignment[5]];
                                // The bare catch also catches parse failures and overflow from
                                // Int32.Parse, as well as the negative-value throw, and reports
                                // all of them with one message. The same pattern is used for End
                                // Position and Probe Strand.
                                try
                                {
                                    currentTarget.StartPosition = Int32.Parse(splitString[targetColumnAssignment[6]]);
                                    if (currentTarget.StartPosition < 0)
                                    {
                                        throw new RalnedexException();
                                    }
                                }
                                catch
                                {
                                    throw new RalnedexException($"Manifest {manifestName}: Target associated with Assay ID {targetName} " +
                                        $"has invalid value for Start Position");
                                }

                                try
                                {
                                    currentTarget.EndPosition = Int32.Parse(splitString[targetColumnAssignment[7]]);
                                    if (currentTarget.EndPosition < 0)
                                    {
                                        throw new RalnedexException();
                                    }
                                }
                                catch
                                {
                                    throw new RalnedexException($"Manifest {manifestName}: Target associated with Assay ID {targetName} " +
                                        $"has invalid value for End Position");
                                }

                                try
                                {
                                    string strand = splitString[targetColumnAssignment[8]];
                                    // Only a literal "+" or "-" is accepted, and "-" sets
                                    // ReverseStrand.
                                    if (strand != "+" && strand != "-")
                                    {
                                        throw new RalnedexException();
                                    }
                                    currentTarget.ReverseStrand = strand == "-";
                                }
                                catch
                                {
                                    throw new RalnedexException($"Manifest {manifestName}: Target associated with Assay ID {targetName} " +
                                        $"has invalid value for Probe Strand");
                                }
                            }

                            // The check is case-sensitive and runs on the sequence as written, so
                            // only uppercase A, C, G, T and N pass.
                            if (!currentTarget.FullAmpliconSequence.All(nt => "ACGTN".Contains(nt)))
                            {
                                throw new RalnedexException($"Invalid character seen in sequence '{currentTarget.FullAmpliconSequence}'");
                            }

                            // The ULSO must match the start of the reverse complement of the
                            // amplicon, which ties probe A to the amplicon's right end.
                            if (!currentTarget.FullReverseSequence.StartsWith(currentTarget.ProbeA.Read2Tag))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Target sequence for Assay ID '{targetName}' is " +
                                    $"inconsistent with ULSO");
                            }

                            // The amplicon must start with probe B's Read1Tag, the
                            // reverse-complemented DLSO. For example, a DLSO of TTGCA requires the
                            // amplicon to begin with TGCAA.
                            if (!currentTarget.FullAmpliconSequence.StartsWith(currentTarget.ProbeB.Read1Tag))
                            {
                                throw new RalnedexException($"Manifest {manifestName}: Target sequence for Assay ID '{targetName}' is " +
                                    $"inconsistent with DLSO");
                            }

                            // Reached only after every check passes, so a rejected row is never
                            // recorded.
                            allTargets.Add(currentTarget);
                            assayIdToTarget[currentTarget.AssayID] = currentTarget;

                            break;
                    }
                }
            }

            // These checks run only after the whole stream has been read, so a missing section and
            // a section with only its header row both fail here.
            manifest.Probes = allProbes.ToArray();
            if (manifest.Probes.Length == 0)
            {
                throw new RalnedexException($"Manifest file {manifestName}: [Probes] section is missing or empty");
            }

            manifest.Targets = allTargets.ToArray();
            if (manifest.Targets.Length == 0)
            {
                throw new RalnedexException($"Manifest file {manifestName}: [Targets] section is missing or empty");
            }

            return manifest;
        }

    }
}
