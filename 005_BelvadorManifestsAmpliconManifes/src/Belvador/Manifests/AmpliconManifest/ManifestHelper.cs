using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Belvador.SequencingFiles;

namespace Belvador.Manifests.AmpliconManifest
{
    public static class ManifestHelper
    {
        /// <summary>
        /// Obsolete with error set to true, so calls to these overloads fail to compile rather than
        /// just warn.
        /// </summary>
        [Obsolete("This code is going away soon. Use TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest instead.", true)]
        public static AmpliconManifest LoadTruSeqAmpliconManifest(string filePath,
            string prettyName)
        {
            var manifestName = Path.GetFileName(filePath);
            using (Stream inputStream =  new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                return LoadTruSeqAmpliconManifest(manifestName, prettyName, inputStream);
        }


        [Obsolete("This code is going away soon. Use TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(string manifestName, Stream inputStream) instead.", true)]
        public static AmpliconManifest LoadTruSeqAmpliconManifest(string manifestName,
            string prettyName,
            Stream inputStream)
        {
            var manifest = TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(manifestName, inputStream);
            manifest.PrettyName = prettyName;
            return manifest;
        }

        [Obsolete("This code is going away soon. Use TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest instead.", true)]
        public static AmpliconManifest LoadTruSeqAmpliconManifest(string filePath)
        {
            return TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(filePath);
        }

        [Obsolete("This code is going away soon. Use TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest instead.", true)]
        public static AmpliconManifest LoadTruSeqAmpliconManifest(string manifestName,
            Stream inputStream)
        {
            return TruSeqAmpliconManifestHelper.LoadTruSeqAmpliconManifest(manifestName, inputStream);
        }

        [Obsolete("This code is going away soon. Use TargetedRnaManifestHelper.LoadTruSeqTargetedRnaManifest instead.", true)]
        public static AmpliconManifest LoadTruSeqTargetedRnaManifest(string filePath)
        {
            return TargetedRnaManifestHelper.LoadTruSeqTargetedRnaManifest(filePath);
        }

        [Obsolete("This code is going away soon. Use TargetedRnaManifestHelper.LoadTruSeqTargetedRnaManifest instead.", true)]
        public static AmpliconManifest LoadTruSeqTargetedRnaManifest(string manifestName,
            Stream inputStream)
        {
            return TargetedRnaManifestHelper.LoadTruSeqTargetedRnaManifest(manifestName, inputStream);
        }

        [Obsolete("This code is going away soon. Use TargetedRnaManifestHelper.LoadTruSeqTargetedRnaManifest instead.", true)]
        public static AmpliconManifest LoadRiddlerManifest(string filePath,
            string manifestPrettyName)
        {
            var manifestName = Path.GetFileName(filePath);
            using (Stream inputStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                return LoadRiddlerManifest(manifestName, manifestPrettyName, inputStream);
        }

        [Obsolete("This code is going away soon. Use LoadTruSeqTargetedRnaManifest instead.", true)]
        public static AmpliconManifest LoadRiddlerManifest(string manifestName,
            string manifestPrettyName,
            Stream inputStream)
        {
            var manifest = TargetedRnaManifestHelper.LoadTruSeqTargetedRnaManifest(manifestName, inputStream);
            manifest.PrettyName = manifestPrettyName;
            return manifest;
        }

        /// <summary>
        /// The match is exact: "-" is reverse and "+" is forward. Anything else throws, including
        /// null, empty or padded values.
        /// </summary>
        internal static bool DidYouMeanReverse(string directionString)
        {
            if (directionString == "-") return true;
            if (directionString == "+") return false;
            throw new RalnedexException(string.Format("Please check direction '{0}' in [Targets] section of Manifest file.", directionString));
        }

        /// <summary>
        /// columnNameIndices comes from GetManifestColumnAssignment. An absent optional column maps
        /// to -1 and would throw here, so check it first.
        /// </summary>
        internal static string GetColumn(string[] columns, int[] columnNameIndices, int columnNameIndex)
        {
            return columns[columnNameIndices[columnNameIndex]].Trim();
        }

        /// <summary>
        /// Gives the highest row position among required columns, with optional columns counted as
        /// -1. For example, {2,-1,5} with required {T,F,F} gives 2. An empty index array throws.
        /// </summary>
        internal static int GetMaximumRequiredColumnIndex(int[] columnNameIndices, bool[] requiredColumns)
        {
            return columnNameIndices.Select((colNameIndex, colIndex) => requiredColumns[colIndex] ? columnNameIndices[colIndex] : -1).Max();
        }

        /// <summary>
        /// Returns the zero-based header position for each expected column name, or -1 when it is
        /// absent. Header matching ignores case.
        /// </summary>
        internal static int[] GetManifestColumnAssignment(string manifestName, string[] seenColumnHeaders, string[] columnNames, bool[] columnRequired)
        {
            var columnNameIndices = new int[columnNames.Length];
            for (int i = 0; i < seenColumnHeaders.Length; i++)
            {
                for (int j = 0; j < columnNames.Length; j++)
                {
                    if (String.Compare(seenColumnHeaders[i], columnNames[j], StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Positions are stored one higher so that 0 means not yet seen. A second
                        // header matching the same name throws as a duplicate.
                        if (columnNameIndices[j] != 0)
                        {
                            throw new RalnedexException(string.Format("Duplicate column header {0} in manifest {1}", seenColumnHeaders[i], manifestName));
                        }
                        columnNameIndices[j] = i + 1;
                    }
                }
            }
            for (int j = 0; j < columnNames.Length; j++)
            {
                // A zero at this point means the name never matched; that is only an error for
                // required columns.
                if (columnNameIndices[j] <= 0 && columnRequired[j])
                {
                    throw new RalnedexException(string.Format("Missing column header {0} in manifest {1}", columnNames[j], manifestName));
                }
                // Shifts back to zero-based, so unmatched columns become -1. For example, header
                // "Name\tChromosome" with names {Chromosome, Start} gives {1, -1}.
                columnNameIndices[j]--;
            }
            return columnNameIndices;
        }


        /// <summary>
        /// Get name of each ProbeSetTarget in given manifest to its corresponding Probe Set (pSet)
        /// This routine is useful for getting consensus sequence and for counting amplicons (for barcode purity calculations)
        /// </summary>
        /// <param name="manifest">Manifest read into memory</param>
        /// <returns>Dictionary from probeSetTarget Name to corresponding pSet</returns>
        public static Dictionary<string, ProbeSet> GetTargetNameToProbeMapping(AmpliconManifest manifest)
        {
            var targetNameToPSet = new Dictionary<string, ProbeSet>();

            foreach (ProbeSetTarget target in manifest.Targets)
            {
                // Add throws on a repeated target name, so names must be unique within the
                // manifest. A null ProbeA is stored as null.
                targetNameToPSet.Add(target.Name, target.ProbeA);    // In the case of non-RDI manifests, we will gracefully fail

            }
            return targetNameToPSet;
        }

        /// <summary>
        /// Writes the reverse complement of the input manifest and outputs it to filepath outputPath
        /// </summary>
        /// <param name="inputPath">filepath for the input manifest. Input should be a manifest of any type, complete with header</param>
        /// <param name="outputPath">filepath to output reverse complement manifest to</param>
        public static void WriteReverseComplement(string inputPath, string outputPath)
        {
            var probeSection = "[Probes]";
            var targetSection = "[Targets]";
            // Column positions are appended in the order the matching headers appear, not in
            // keyword order.
            var probeSectionIndicesList = new List<int>(); // a list of indices of all tsv columns that are necessary for reverse complementing
            var targetSectionIndicesList = new List<int>(); // a list of indices of all tsv columns that are necessary for reverse complementing
            var probeSectionColumns = new Dictionary<string, int>(); // the index of each [Probes] keyword column, by its header

            // the following lists define the keywords in the section where specific entries must be rc'd.
            
            var probeSectionKeywords = new List<string> {"Strand", "ULSO Sequence", "DLSO Sequence", "Probe Strand" };
            var targetSectionKeywords = new List<string> { "Probe Strand", "Sequence" };

            // The output file is created or overwritten before any line is read.
            using (var fileStreamRead = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
            {
                using (var fileStreamWrite = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                {
                    using (var fileReader = new StreamReader(fileStreamRead))
                    {
                        using (var fileWriter = new StreamWriter(fileStreamWrite))
                        {
                            var currString = fileReader.ReadLine();
                            var currSection = string.Empty; // initialize section for each new manifest
                            while (currString != null)
                            {
                                // determine section
                                if (currString.Contains("["))
                                {
                                    currSection = currString;
                                    fileWriter.WriteLine(currString); // header can be copied over without rc'ing

                                    // determine header and index columns of special entries (ie sequence in TargetParams) that must be rc'd
                                    var headerstring = string.Empty;

                                    // Empty lines after a section line are copied through until
                                    // the first non-empty line, which is taken as the column
                                    // header. A section line at end of file throws on Split.
                                    while (headerstring == string.Empty)
                                    {
                                        headerstring = fileReader.ReadLine();
                                        fileWriter.WriteLine(headerstring); // header can be copied over without rc'ing

                                        var headerColumns = headerstring.Split('\t');
                                        for (var i = 0; i < headerColumns.Length; i++)
                                        {
                                            var currheader = headerColumns[i];
                                            if (currSection == probeSection)
                                            {
                                                // Header names must match the keywords exactly,
                                                // including case.
                                                if (probeSectionKeywords.Contains(currheader)) { probeSectionIndicesList.Add(i); probeSectionColumns[currheader] = i; } // see if keyword of interest, i.e. "Strand", and its index
                                            }
                                            if (currSection == targetSection)
                                            {
                                                if (targetSectionKeywords.Contains(currheader)) targetSectionIndicesList.Add(i);
                                            }

                                        }
                                    }
                                }
                                else if ((currSection != targetSection && currSection != probeSection) || currString == string.Empty)
                                {
                                    fileWriter.WriteLine(currString); // line can be copied over without rc'ing if blank or not in one of the two sections containing special entries.
                                }
                                else
                                {
                                    var linearray = currString.Split('\t');
                                    var outputLine = string.Empty;

                                    // special pre-rc'ing section allowing for DLSOsequences and ULSO sequence allowing for interchanging

                                    if (currSection == probeSection)
                                    {
                                        // Both sequences are read before either column is written,
                                        // so the swap does not lose a value. This lookup throws if
                                        // the [Probes] header lacks either sequence column.
                                        var dlsoSeq = linearray[probeSectionColumns["DLSO Sequence"]]; // this is the DLSO sequence we will in all cases scalp two values we want to swap, for ease. Used to interchange DLSO/ULSO based on value in "Strand"/"Probe Strand"
                                        var ulsoSeq = linearray[probeSectionColumns["ULSO Sequence"]]; // this is the ULSO sequence we will in all cases scalp two values we want to swap, for ease

                                        // now we swap these values.
                                        linearray[probeSectionColumns["ULSO Sequence"]] = dlsoSeq;
                                        linearray[probeSectionColumns["DLSO Sequence"]] = ulsoSeq;
                                    }

                                    // note, we do not need the hyphen variable, as we're just swapping the strands in the "strand" "Probe strand" entries, so no sequence needs to be rc'd there

                                    for (var i = 0; i < linearray.Length; i++)
                                    {
                                        // rc entry if within either TargetParams or ProbeParams
                                        if ((currSection == probeSection && probeSectionIndicesList.Contains(i)) || (currSection == targetSection && targetSectionIndicesList.Contains(i)))
                                        {
                                            // special conversion of "Strand"
                                            if (linearray[i] == "+") linearray[i] = "-";
                                            else if (linearray[i] == "-") linearray[i] = "+";
                                            else linearray[i] = Ralnedex.Common.SequenceUtilities.GetReverseComplement(linearray[i]);

                                        }
                                        if (outputLine == string.Empty)
                                            outputLine = linearray[i];
                                        else
                                        {
                                            outputLine = outputLine + "\t" + linearray[i];
                                        }
                                    }
                                    fileWriter.WriteLine(outputLine);
                                }
                                currString = fileReader.ReadLine();
                            }
                        }
                    }
                }
            }

        }
        [Obsolete("This code is going away soon. Use TruSeqAmpliconManifestHelper.GeneratePseudogenome instead.", true)]
        public static void GeneratePseudogenome(AmpliconManifest manifest, string referenceSequenceFolder,
            int numPaddingBases)
        {
            TruSeqAmpliconManifestHelper.GeneratePseudogenome(manifest, referenceSequenceFolder, numPaddingBases, true);
        }

        /// <summary>
        /// For each constraint overlapping the closed 1-based range, returns the intersection in
        /// constraint order; constraints with no overlap are skipped. For example, 100-200 with
        /// 150-300 gives 150-200, and with 200-250 gives 200-200.
        /// </summary>
        public static List<Interval> GetOverlaps(int startPosition, int endPosition, List<Interval> constraints)
        {
            var returnValue = new List<Interval>();
            foreach (var constraint in constraints)
            {
                if (startPosition <= constraint.OneBasedEnd &&
                    endPosition >= constraint.OneBasedStart)
                {
                    //There is an overlap
                    var newInterval = new Interval(Math.Max(startPosition, constraint.OneBasedStart),
                        Math.Min(endPosition, constraint.OneBasedEnd));
                    returnValue.Add(newInterval);
                }
            }
            return returnValue;
        }
    }
}
