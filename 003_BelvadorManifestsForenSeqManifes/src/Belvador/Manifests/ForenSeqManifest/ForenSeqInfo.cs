/*
 * Loads a tab-separated ForenSeq manifest into STR targets, SNP targets, SNPs and copy-number and
 * threshold data, and checks their consistency when asked. The path constructor nulls every
 * collection, then scans the file: a [Header] block sets the version, workflow type and genome
 * fields, and each other section title hands the reader to a parser that maps the section's column
 * header row to known columns and consumes rows until the next title, which it passes back. The
 * nulls let each parser detect a repeated section, and the SNP section needs the SNP targets
 * section before it. Absent sections become empty collections, and Validate logs every problem it
 * finds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Ralnedex.Common;

namespace Belvador.Manifests.ForenSeqManifest
{
    /// <summary>
    /// Instances built with the internal parameterless constructor keep the field-initialized empty
    /// collections and a null FilePath, so their Validate messages fall back to Name.
    /// </summary>
    public class ForenSeqInfo
    {
        /// <summary>
        /// The values are distinct bits, but the header parser assigns a single value each time it
        /// sees a workflow key, so the last such key wins. None remains when the header has no
        /// workflow key.
        /// </summary>
        [Flags]
        public enum ForenSeqInfoType
        {
            None = 0,
            Databanking = 1,
            Casework = 2
        }
        /// <summary>
        /// Validate's error messages use this when FilePath is null.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The main loop matches the header title exactly but the other three titles
        /// case-insensitively, while the section parsers match titles exactly. Lines are trimmed
        /// only at the end, so a title with leading spaces is read as data.
        /// </summary>
        public const string HeaderSectionTitle = "[Header]";
        public const string STRTargetsSectionTitle = "[STRTargets]";
        public const string SNPTargetsSectionTitle = "[SNPTargets]";
        public const string SNPSectionTitle = "[SNPs]";
        /// <summary>
        /// Absolute path resolved with Path.GetFullPath before the file is opened, or null for an
        /// instance not loaded from a file.
        /// </summary>
        public string FilePath { get; private set; }
        public string Version { get; private set; }
        public ForenSeqInfoType Type { get; private set; }
        public string SNPGenomeName { get; private set; }
        public string DbSNPBuild { get; private set; }

        /// <summary>
        /// Field initializers give empty collections to the internal constructor. The path
        /// constructor replaces them with null before loading.
        /// </summary>
        public List<STRTargetInfo> STRTargets = new List<STRTargetInfo>();
        public List<SNPTargetInfo> SNPTargets = new List<SNPTargetInfo>();
        /// <summary>
        /// Keyed by SNP ID. Loading throws on a repeated ID rather than overwriting.
        /// </summary>
        public Dictionary<string, SNPInfo> SNPs = new Dictionary<string, SNPInfo>();

        /// <summary>
        /// Keyed by locus ID. For a locus listed in several STR rows, only the first row's tertiary
        /// data is stored.
        /// </summary>
        public Dictionary<string, TertiarySTRInfo> STRTertiaryInfo = new Dictionary<string, TertiarySTRInfo>();
        public Dictionary<string, TertiarySNPInfo> SNPTertiaryInfo = new Dictionary<string, TertiarySNPInfo>();

        /// <summary>
        /// Parallel to STRTargetsColumnRequiredFlag. The STR parser reads fields by their position
        /// in this array (position 8 is Repeat Unit Length, 14 and 15 the copy numbers), so
        /// inserting or reordering names would shift those hard-coded positions. Matching against
        /// file headers ignores case.
        /// </summary>
        public readonly string[] STRTargetsColumnNames = { "LocusID", "Read1 Primer Sequence", "Read2 Primer Sequence", "Reverse Strand",
                                                              "Left Flank Sequence", "Right Flank Sequence", "Left Flank Seed Offset", "Right Flank Seed Offset",
                                                              "Repeat Unit Length", "Length Offset", "Left Repeat Units", "Right Repeat Units",
                                                              "STR Start Sequence", "STR End Sequence", "Locus Copy Number Female", "Locus Copy Number Male",
                                                              "Interpretation Threshold", "Analytical Threshold", "Unaligned Threshold", "Stutter Threshold",
                                                              "Expected Genotype", "Genotype Threshold"};
        /// <summary>
        /// True marks a column whose header must appear, and ParseColumnsHeaders throws if any of
        /// them is missing. The optional STR columns are the seed offsets, length offset, start and
        /// end sequences, the four thresholds and the two genotype fields.
        /// </summary>
        public readonly bool[] STRTargetsColumnRequiredFlag = { true, true, true, true,
                                                                true, true, false, false,
                                                                true, false, true, true,
                                                                false, false, true, true,
                                                                false, false, false, false,
                                                                false, false };
        /// <summary>
        /// SNP target columns, read by position in ReadSNPTargetInfoFromFileStream. The flags on
        /// the next line mark all eight as required.
        /// </summary>
        public readonly string[] SNPTargetsColumnNames = { "AmpliconID", "Read1 Primer Sequence", "Read2 Primer Sequence", "Strand", "Chromosome", "Target Start", "Target End", "Target Sequence" };
        public readonly bool[] SNPTargetsColumnRequiredFlag = { true, true, true, true, true, true, true, true };
        /// <summary>
        /// SNP columns, read by position in ReadSNPInfoFromFileStream. Only the three trailing
        /// threshold columns are optional.
        /// </summary>
        public readonly string[] SNPColumnNames = { "SNP ID", "AmpliconID", "SNP Locus Type", "Chromosome", "SNP Position", "SNP Type", "Strand", "Reference Allele", "Alternate Allele", "Locus Copy Number Female", "Locus Copy Number Male", "Interpretation Threshold", "Analytical Threshold", "Unaligned Threshold" };
        public readonly bool[] SNPColumnRequiredFlag = { true, true, true, true, true, true, true, true, true, true, true, false, false, false };

        /// <summary>
        /// Leaves the initializer-created empty collections in place and reads no file.
        /// </summary>
        internal ForenSeqInfo() { }

        /// <summary>
        /// Loads the whole file at once, so any syntax problem surfaces as an exception from this
        /// constructor.
        /// </summary>
        public ForenSeqInfo(string filePath)
        {
            Reset();
            LoadFile(filePath);
        }

        /// <summary>
        /// Concat is deferred: the sequence yields STR targets first, then SNP targets, and reads
        /// the lists as they are when it is enumerated.
        /// </summary>
        public IEnumerable<TargetInfo> Targets
        {
            get
            {
                return STRTargets.Concat<TargetInfo>(SNPTargets);
            }
        }

        /// <summary>
        /// Nulls every collection so each section parser can tell a first occurrence of its section
        /// (still null) from a repeat (already created). It also lets the SNP parser check that SNP
        /// targets were read first.
        /// </summary>
        private void Reset()
        {
            FilePath = null;
            Version = null;
            Type = ForenSeqInfoType.None;
            SNPGenomeName = null;
            DbSNPBuild = null;
            STRTargets = null;
            SNPTargets = null;
            SNPs = null;

            STRTertiaryInfo = null;
            SNPTertiaryInfo = null;
        }

        /// <summary>
        /// Drives the scan. nextLine holds a title line that a section parser read past, so that
        /// line is handled on the next iteration instead of reading a new one.
        /// </summary>
        private void LoadFile(string filePath)
        {
            Reset();

            // Set before the file is opened, so later exception messages can name the full path.
            FilePath = System.IO.Path.GetFullPath(filePath);

            using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            using (var reader = new System.IO.StreamReader(fileStream))
            {
                string nextLine = null;
                string currentSection = null;
                // Runs while the reader has characters left. A pending nextLine is taken at the
                // top of the iteration before any new read.
                while (reader.Peek() >= 0)
                {
                    string line = nextLine ?? reader.ReadLine();
                    nextLine = null;
                    // TrimEnd strips trailing white space, including a stray carriage return.
                    line = line.TrimEnd();
                    if (line.Length == 0) continue;
                    // The header reader returns the title line that ended the header, or null at
                    // end of file.
                    if (line == HeaderSectionTitle)
                    {
                        nextLine = ReadHeaderFromFileStream(reader);
                        continue;
                    }
                    // Section titles are compared case-insensitively here, so "[strtargets]" also
                    // starts the STR section.
                    if (line.ToLowerInvariant() == STRTargetsSectionTitle.ToLowerInvariant())
                    {
                        currentSection = STRTargetsSectionTitle;
                        continue;
                    }
                    if (line.ToLowerInvariant() == SNPTargetsSectionTitle.ToLowerInvariant())
                    {
                        currentSection = SNPTargetsSectionTitle;
                        continue;
                    }
                    if (line.ToLowerInvariant() == SNPSectionTitle.ToLowerInvariant())
                    {
                        currentSection = SNPSectionTitle;
                        continue;
                    }
                    // Lines before any section title are ignored.
                    if (currentSection == null) continue;
                    if (currentSection == STRTargetsSectionTitle)
                    {
                        // The first non-blank line after a section title is taken as its column
                        // header row. ParseColumnsHeaders throws if required columns are missing
                        // and returns the index each data row's field count must exceed.
                        int maxRequiredFieldIndex = ParseColumnsHeaders(line, STRTargetsColumnNames, STRTargetsColumnRequiredFlag, out int[] STRColumnIndices, currentSection);
                        nextLine = ReadSTRTargetInfoFromFileStream(reader, STRColumnIndices, maxRequiredFieldIndex);
                        // Cleared because the parser has already consumed every row up to the next
                        // title. Only that title, now in nextLine, can select a section again.
                        currentSection = null;
                        continue;
                    }
                    if (currentSection == SNPTargetsSectionTitle)
                    {
                        int maxRequiredFieldIndex = ParseColumnsHeaders(line, SNPTargetsColumnNames, SNPTargetsColumnRequiredFlag, out int[] SNPTargetColumnIndices, currentSection);
                        nextLine = ReadSNPTargetInfoFromFileStream(reader, SNPTargetColumnIndices, maxRequiredFieldIndex);
                        currentSection = null;
                        continue;
                    }
                    if (currentSection == SNPSectionTitle)
                    {
                        int maxRequiredFieldIndex = ParseColumnsHeaders(line, SNPColumnNames, SNPColumnRequiredFlag, out int[] SNPColumnIndices, currentSection);
                        nextLine = ReadSNPInfoFromFileStream(reader, SNPColumnIndices, maxRequiredFieldIndex);
                        currentSection = null;
                        continue;
                    }
                }
            }
            // Sections absent from the file leave their collections null after Reset. These lines
            // turn them into empty ones, so a loaded instance has no null collection.
            if (STRTargets == null) STRTargets = new List<STRTargetInfo>();
            if (SNPTargets == null) SNPTargets = new List<SNPTargetInfo>();
            if (SNPs == null) SNPs = new Dictionary<string, SNPInfo>();
            if (STRTertiaryInfo == null) STRTertiaryInfo = new Dictionary<string, TertiarySTRInfo>();
            if (SNPTertiaryInfo == null) SNPTertiaryInfo = new Dictionary<string, TertiarySNPInfo>();
        }

        /// <summary>
        /// Checks the loaded data without throwing: every problem goes to logError, the scan
        /// continues, and the result is true only when nothing was logged. With requiredGenotypes
        /// set, it also requires an expected genotype for each STR locus.
        /// </summary>
        public bool Validate(Action<string> logError, bool requiredGenotypes = false)
        {
            bool foundError = false;
            foreach (var str in STRTargets)
            {
                // Chooses by strand which flank each primer should match. On the forward strand,
                // Read1 is checked against the left flank and Read2 against the right flank's
                // reverse sequence. On the reverse strand, Read1 goes with the right flank's
                // reverse sequence and Read2 with the left flank.
                var leftFlankSequence = str.ReverseStrand ? str.RightFlankReverseSequence : str.LeftFlankSequence;
                var rightFlankSequence = str.ReverseStrand ? str.LeftFlankSequence : str.RightFlankReverseSequence;
                // Only the overlapping prefix is compared, so either sequence may be the longer
                // one. For example, a 6-base primer ACGTAC against a 4-base flank ACGT compares
                // ACGT with ACGT and passes.
                var min = Math.Min(str.Read1PrimerSequence.Length, leftFlankSequence.Length);
                if (str.Read1PrimerSequence.Substring(0, min) != leftFlankSequence.Substring(0, min))
                {
                    logError($"ERROR: Read1 primer sequence does not match corresponding flank for STR target {str.AmpliconID} in manifest {FilePath ?? Name}.");
                    foundError = true;
                }

                min = Math.Min(str.Read2PrimerSequence.Length, rightFlankSequence.Length);
                if (str.Read2PrimerSequence.Substring(0, min) != rightFlankSequence.Substring(0, min))
                {
                    logError($"ERROR: Read2 primer sequence does not match corresponding flank for STR target {str.AmpliconID} in manifest {FilePath ?? Name}.");
                    foundError = true;
                }

                // Each sequence must equal its invariant upper-case form. Any lower-case letter in
                // any of them is reported once for the target.
                if (str.Read1PrimerSequence != str.Read1PrimerSequence.ToUpperInvariant()
                    || str.Read2PrimerSequence != str.Read2PrimerSequence.ToUpperInvariant()
                    || str.LeftFlankSequence != str.LeftFlankSequence.ToUpperInvariant()
                    || str.RightFlankSequence != str.RightFlankSequence.ToUpperInvariant()
                    || str.LeftFlankReverseSequence != str.LeftFlankReverseSequence.ToUpperInvariant()
                    || str.RightFlankReverseSequence != str.RightFlankReverseSequence.ToUpperInvariant()
                    || str.STRStartSequence != str.STRStartSequence.ToUpperInvariant()
                    || str.STREndSequence != str.STREndSequence.ToUpperInvariant()
                    || str.STRLeftRepeatUnitsString != str.STRLeftRepeatUnitsString.ToUpperInvariant()
                    || str.STRRightRepeatUnitsString != str.STRRightRepeatUnitsString.ToUpperInvariant())
                {
                    logError($"ERROR: Some sequences are in lower case for STR target {str.AmpliconID} in manifest {FilePath ?? Name}.");
                    foundError = true;
                }
            }

            // Groups SNP target rows by amplicon ID. This lets rows sharing an ID be checked for
            // conflicts, and later finds the targets a SNP belongs to.
            var snpTargetsByAmpliconID = new Dictionary<string, List<SNPTargetInfo>>();
            foreach (var snp in SNPTargets)
            {
                // The target sequence must begin with the Read1 primer, and its reverse sequence
                // with the Read2 primer. A primer longer than the sequence fails.
                if (!snp.FullTargetSequence.StartsWith(snp.Read1PrimerSequence))
                {
                    logError($"ERROR: Read1 primer sequence does not match target sequence for SNP target {snp.AmpliconID} in manifest {FilePath ?? Name}.");
                    foundError = true;
                }

                if (!snp.FullTargetReverseSequence.StartsWith(snp.Read2PrimerSequence))
                {
                    logError($"ERROR: Read2 primer sequence does not match target sequence for SNP target {snp.AmpliconID} in manifest {FilePath ?? Name}.");
                    foundError = true;
                }

                if (!snpTargetsByAmpliconID.ContainsKey(snp.AmpliconID))
                    snpTargetsByAmpliconID.Add(snp.AmpliconID, new List<SNPTargetInfo> { snp });
                else
                {
                    // Each new row is compared with every earlier row for the same ID, so one
                    // conflicting row can be logged several times.
                    foreach (var anotherSnp in snpTargetsByAmpliconID[snp.AmpliconID])
                    {
                        //We know the primers match the same stuff by now, just need a quick check of the other details
                        if (anotherSnp.Chromosome != snp.Chromosome
                            || anotherSnp.TargetStartPosition != snp.TargetStartPosition
                            || anotherSnp.TargetEndPosition != snp.TargetEndPosition
                            || anotherSnp.FullTargetSequence.Length != snp.FullTargetSequence.Length)
                        {
                            logError($"ERROR: SNP target {snp.AmpliconID} has multiple entries which conflict with each other in manifest {FilePath ?? Name}.");
                            foundError = true;
                        }
                    }

                    snpTargetsByAmpliconID[snp.AmpliconID].Add(snp);
                }

                if (snp.Read1PrimerSequence != snp.Read1PrimerSequence.ToUpperInvariant()
                    || snp.Read2PrimerSequence != snp.Read2PrimerSequence.ToUpperInvariant()
                    || snp.FullTargetSequence != snp.FullTargetSequence.ToUpperInvariant()
                    || snp.FullTargetReverseSequence != snp.FullTargetReverseSequence.ToUpperInvariant())
                {
                    logError($"ERROR: Some sequences are in lower case for SNP target {snp.AmpliconID} in manifest {FilePath ?? Name}.");
                    foundError = true;
                }
            }

            // Each SNP is checked against every target row for its amplicon. An unknown amplicon
            // is logged here, while loading from a file already rejects one.
            foreach (var snp in SNPs.Values)
            {
                if (!snpTargetsByAmpliconID.ContainsKey(snp.SnpAmpliconID))
                {
                    logError($"ERROR: SNP {snp.SnpID} does not have valid amplicon ID {snp.SnpAmpliconID} in manifest {FilePath ?? Name}.");
                    foundError = true;
                }
                else
                {
                    foreach (var anAmpliconTarget in snpTargetsByAmpliconID[snp.SnpAmpliconID])
                    {
                        // The usable region excludes the primers at both ends, taking primer
                        // lengths by strand. For a forward target from 1000 to 1150 with a 20-base
                        // Read1 and 25-base Read2 primer, positions 1020 to 1125 inclusive pass
                        // and 1019 fails.
                        var targetStart = anAmpliconTarget.TargetStartPosition + (anAmpliconTarget.ReverseStrand ? anAmpliconTarget.Read2PrimerSequence.Length : anAmpliconTarget.Read1PrimerSequence.Length);
                        var targetEnd = anAmpliconTarget.TargetEndPosition - (anAmpliconTarget.ReverseStrand ? anAmpliconTarget.Read1PrimerSequence.Length : anAmpliconTarget.Read2PrimerSequence.Length);
                        if (snp.SNPPosition < targetStart || snp.SNPPosition > targetEnd)
                        {
                            logError($"ERROR: SNP {snp.SnpID} is either outside the target {anAmpliconTarget.AmpliconID} or within the primer region for manifest {FilePath ?? Name}.");
                            foundError = true;
                        }
                    }

                    // string.Contains(char) tests that an allele is one of A, C, G or T,
                    // case-sensitively. SNP types other than the three cases fall through the
                    // switch without an allele check.
                    var validSeqChars = "ACGT";
                    switch (snp.SnpType)
                    {
                        case SNPInfo.SNPType.Single:
                        case SNPInfo.SNPType.Insertion:
                            if (!validSeqChars.Contains(snp.ReferenceAllele) || !validSeqChars.Contains(snp.AlternateAllele))
                            {
                                logError($"ERROR: Invalid alleles for SNP {snp.SnpID} in manifest {FilePath ?? Name}.");
                                foundError = true;
                            }
                            break;

                        case SNPInfo.SNPType.Deletion:
                            // A deletion needs a valid reference base and exactly "-" as the
                            // alternate allele.
                            if (!validSeqChars.Contains(snp.ReferenceAllele) || snp.AlternateAllele != '-')
                            {
                                logError($"ERROR: Invalid alleles for SNP {snp.SnpID} in manifest {FilePath ?? Name}.");
                                foundError = true;
                            }
                            break;
                    }
                }
            }

            foreach (var tertiarySTRInfo in STRTertiaryInfo.Values)
            {
                // The parser assigns a string whenever the Expected Genotype column exists, even
                // for a blank cell. So this flags a locus only when that column is not in the file
                // or the value was never set.
                if (requiredGenotypes && tertiarySTRInfo.ExpectedGenotype == null)
                {
                    logError($"ERROR: Required genotypes for STR {tertiarySTRInfo.LocusID} in manifest {FilePath ?? Name}.");
                    foundError = true;
                }
            }

            return !foundError;
        }

        /// <summary>
        /// Reads key-tab-value lines into the header properties until it meets a header, STR
        /// targets or SNP targets title, which it returns for the main loop, or null at end of
        /// file. Keys are trimmed and compared case-insensitively, and unrecognized keys are
        /// ignored.
        /// </summary>
        private string ReadHeaderFromFileStream(System.IO.StreamReader reader)
        {
            string nextLine = null;
            while (reader.Peek() >= 0 && nextLine == null)
            {
                string line = reader.ReadLine();
                line = line.TrimEnd();
                if (line.Length == 0) continue;
                if (line == HeaderSectionTitle || line == STRTargetsSectionTitle || line == SNPTargetsSectionTitle)
                {
                    nextLine = line;
                    break;
                }
                var splitLine = line.Split('\t');
                var key = splitLine[0].Trim().ToLowerInvariant();
                switch (key)
                {
                    case "version":
                        Version = splitLine[1].Trim();
                        break;

                    case "workflowtype":
                    case "workflow":
                    case "type":
                        // Workflow values ignore case. "databank" and "databanking" both give
                        // Databanking, and any other value aborts loading with an exception.
                        var workflowType = splitLine[1].Trim().ToLowerInvariant();
                        switch (workflowType)
                        {
                            case "casework":
                                Type = ForenSeqInfoType.Casework;
                                break;

                            case "databanking":
                            case "databank":
                                Type = ForenSeqInfoType.Databanking;
                                break;

                            default:
                                throw new Exception($"Unknown workflow type {splitLine[1].Trim()} in target info file {FilePath}");
                        }

                        break;

                    case "snp reference genome":
                        SNPGenomeName = splitLine[1].Trim();
                        break;

                    case "dbsnp build":
                        DbSNPBuild = splitLine[1].Trim();
                        break;
                }
            }
            return nextLine;
        }

        /// <summary>
        /// Maps each known column to its position in the file's header row: columnIndices[k] is the
        /// file column for columnNames[k], or -1 when absent. Headers not in columnNames are
        /// ignored, so extra columns and any column order are allowed. Throws on a repeated known
        /// header or a missing required one.
        /// </summary>
        private int ParseColumnsHeaders(string fileLine, string[] columnNames, bool[] columnRequiredFlag, out int[] columnIndices, string section)
        {
            columnIndices = new int[columnNames.Length];
            for (var i = 0; i < columnIndices.Length; ++i)
                columnIndices[i] = -1;

            fileLine = fileLine.TrimEnd();
            var columnHeaders = fileLine.Split('\t');
            // Ends as the file position of the right-most required header, because headers are
            // scanned left to right, and rows must have more fields than this. For example, if the
            // last required header is at index 9, a row with 9 fields is rejected.
            int maxRequiredFieldIndex = -1;
            for (var columnHeaderIndex = 0; columnHeaderIndex < columnHeaders.Length; ++columnHeaderIndex)
            {
                // Header cells are trimmed and lower-cased before matching, so "locusid" matches
                // "LocusID".
                var columnHeader = columnHeaders[columnHeaderIndex].Trim().ToLowerInvariant();
                var columnNameIndex = -1;
                for (var colNameIndex = 0; colNameIndex < columnNames.Length; ++colNameIndex)
                {
                    if (columnNames[colNameIndex].ToLowerInvariant() == columnHeader)
                    {
                        columnNameIndex = colNameIndex;
                        break;
                    }
                }

                if (columnNameIndex >= 0)
                {
                    // A known header appearing twice throws instead of one column silently
                    // winning.
                    if (columnIndices[columnNameIndex] != -1)
                        throw new Exception($"Duplicate column header \"{columnNames[columnNameIndex]}\" in section {section} of target info file {FilePath}");
                    if (columnRequiredFlag[columnNameIndex])
                    {
                        maxRequiredFieldIndex = columnHeaderIndex;
                    }
                    columnIndices[columnNameIndex] = columnHeaderIndex;
                }
            }
            for (var i = 0; i < columnRequiredFlag.Length; ++i)
            {
                if (columnRequiredFlag[i] && columnIndices[i] < 0)
                    throw new Exception($"Missing column header \"{columnNames[i]}\" in section {section} of target info file {FilePath}");
            }
            return maxRequiredFieldIndex;
        }

        /// <summary>
        /// Parses STR target rows until the next section title. Each row becomes an STRTargetInfo
        /// appended to STRTargets, and its copy numbers, thresholds and genotype go into a
        /// TertiarySTRInfo keyed by locus ID. Throws on a repeated section, a short row, a bad
        /// value, or a repeated locus whose compared fields differ.
        /// </summary>
        private string ReadSTRTargetInfoFromFileStream(System.IO.StreamReader reader, int[] STRColumnIndices, int maxRequiredFieldIndex)
        {
            if (STRTargets != null)
                throw new Exception($"Error: Target info file {FilePath} has duplicate section '{STRTargetsSectionTitle}'. Please correct the manifest file syntax.");
            STRTargets = new List<STRTargetInfo>();
            STRTertiaryInfo = new Dictionary<string, TertiarySTRInfo>();
            var STRTargetDict = new Dictionary<string, STRTargetInfo>();
            string nextLine = null;
            while (reader.Peek() >= 0 && nextLine == null)
            {
                string line = reader.ReadLine().TrimEnd();
                if (line.Length == 0) continue;
                if (line == HeaderSectionTitle || line == STRTargetsSectionTitle || line == SNPTargetsSectionTitle || line == SNPSectionTitle)
                {
                    nextLine = line;
                    continue;
                }
                var splitLine = line.Split('\t');
                // Rows must reach the right-most required column. Optional columns beyond the end
                // of a shorter row are treated as absent by the checks below.
                if (splitLine.Length <= maxRequiredFieldIndex)
                    throw new Exception($"Error: Target info file {FilePath} has an entry '{line}' with incorrect number of columns. 'Please correct the manifest file syntax.");
                // STRColumnIndices positions follow STRTargetsColumnNames, so [0] is LocusID, [3]
                // Reverse Strand and so on.
                var locusID = splitLine[STRColumnIndices[0]].Trim();
                var read1PrimerSequence = splitLine[STRColumnIndices[1]].Trim();
                var read2PrimerSequence = splitLine[STRColumnIndices[2]].Trim();

                var reverseStrandString = splitLine[STRColumnIndices[3]].Trim();
                bool reverseStrand;
                try
                {
                    // bool.Parse accepts "true" or "false" in any case, with surrounding white
                    // space. Anything else is rethrown naming the value, field and section.
                    reverseStrand = bool.Parse(reverseStrandString);
                }
                catch (Exception e)
                {
                    throw new Exception($"Unrecognized value \"{reverseStrandString}\" for fields \"{STRTargetsColumnNames[3]}\" in section {STRTargetsSectionTitle} of target info file {FilePath}.", e);
                }

                var STRLeftFlankSequence = splitLine[STRColumnIndices[4]].Trim();
                var STRRightFlankSequence = splitLine[STRColumnIndices[5]].Trim();

                // The repeat unit length must be a non-negative integer, since ParseUInt rejects
                // negatives and non-numbers.
                var repeatUnitLength = ParseUInt(splitLine[STRColumnIndices[8]].Trim(), "Repeat Unit Length", STRTargetsSectionTitle);

                var STRLeftRepeatUnitsString = splitLine[STRColumnIndices[10]].Trim();
                var STRRightRepeatUnitsString = splitLine[STRColumnIndices[11]].Trim();

                var targetInfo = new STRTargetInfo(locusID, read1PrimerSequence, read2PrimerSequence,
                    reverseStrand, STRLeftFlankSequence, STRRightFlankSequence, repeatUnitLength, STRLeftRepeatUnitsString, STRRightRepeatUnitsString);

                // Each optional field is set only when its column exists, the row is long enough
                // and the cell is not blank. Otherwise the property is left untouched.
                var tempColIndex = STRColumnIndices[6];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    targetInfo.LeftFlankSeedOffset = ParseUInt(splitLine[tempColIndex].Trim(), STRTargetsColumnNames[6], STRTargetsSectionTitle);
                tempColIndex = STRColumnIndices[7];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    targetInfo.RightFlankSeedOffset = ParseUInt(splitLine[tempColIndex].Trim(), STRTargetsColumnNames[7], STRTargetsSectionTitle);

                tempColIndex = STRColumnIndices[9];
                // The length offset may be negative, so it is parsed as a signed integer.
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    targetInfo.STRLengthOffset = ParseInt(splitLine[tempColIndex].Trim(), STRTargetsColumnNames[9], STRTargetsSectionTitle);

                tempColIndex = STRColumnIndices[12];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    targetInfo.SetSTRStartSequence(splitLine[tempColIndex].Trim());
                tempColIndex = STRColumnIndices[13];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    targetInfo.SetSTREndSequence(splitLine[tempColIndex].Trim());

                var copyNumberFemale = ParseUInt(splitLine[STRColumnIndices[14]].Trim(), STRTargetsColumnNames[14], STRTargetsSectionTitle);
                var copyNumberMale = ParseUInt(splitLine[STRColumnIndices[15]].Trim(), STRTargetsColumnNames[15], STRTargetsSectionTitle);
                var tertiaryInfo = new TertiarySTRInfo(locusID, copyNumberFemale, copyNumberMale);

                tempColIndex = STRColumnIndices[16];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    tertiaryInfo.InterpretationThreshold = ParseDouble(splitLine[tempColIndex].Trim(), STRTargetsColumnNames[16], STRTargetsSectionTitle);
                tempColIndex = STRColumnIndices[17];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    tertiaryInfo.AnalyticalThreshold = ParseDouble(splitLine[tempColIndex].Trim(), STRTargetsColumnNames[17], STRTargetsSectionTitle);
                tempColIndex = STRColumnIndices[18];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    tertiaryInfo.UnalignedThreshold = ParseDouble(splitLine[tempColIndex].Trim(), STRTargetsColumnNames[18], STRTargetsSectionTitle);
                tempColIndex = STRColumnIndices[19];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    tertiaryInfo.StutterThreshold = ParseDouble(splitLine[tempColIndex].Trim(), STRTargetsColumnNames[19], STRTargetsSectionTitle);

                tempColIndex = STRColumnIndices[20];
                // Unlike the other optional fields, Expected Genotype is assigned whenever its
                // column exists, and becomes an empty string for a blank or missing cell.
                // Validate's genotype check relies on this to tell such cells from a null value.
                if (tempColIndex != -1)
                    tertiaryInfo.ExpectedGenotype = tempColIndex < splitLine.Length ? splitLine[tempColIndex].Trim() : "";
                tempColIndex = STRColumnIndices[21];
                if (tempColIndex != -1 && tempColIndex < splitLine.Length && splitLine[tempColIndex].Trim() != "")
                    tertiaryInfo.GenotypeThreshold = ParseDouble(splitLine[tempColIndex].Trim(), STRTargetsColumnNames[21], STRTargetsSectionTitle);

                // A locus may appear in several rows, and every row is added to STRTargets, but
                // the rows must agree on the compared fields. The dictionaries keep the first
                // row's objects.
                if (STRTargetDict.ContainsKey(locusID))
                {
                    var existingTargetInfo = STRTargetDict[locusID];
                    var existingTertiaryInfo = STRTertiaryInfo[locusID];
                    if (existingTargetInfo.STRLengthOffset != targetInfo.STRLengthOffset
                        || existingTargetInfo.STRRepeatUnitLength != targetInfo.STRRepeatUnitLength
                        || existingTargetInfo.STRLeftRepeatUnitsString != targetInfo.STRLeftRepeatUnitsString
                        || existingTargetInfo.STRRightRepeatUnitsString != targetInfo.STRRightRepeatUnitsString
                        || existingTertiaryInfo.CopyNumberFemale != tertiaryInfo.CopyNumberFemale
                        || existingTertiaryInfo.CopyNumberMale != tertiaryInfo.CopyNumberMale
                        || existingTertiaryInfo.AnalyticalThreshold != tertiaryInfo.AnalyticalThreshold
                        || existingTertiaryInfo.UnalignedThreshold != tertiaryInfo.UnalignedThreshold
                        || existingTertiaryInfo.StutterThreshold != tertiaryInfo.StutterThreshold
                        || existingTertiaryInfo.ExpectedGenotype != tertiaryInfo.ExpectedGenotype
                        || existingTertiaryInfo.GenotypeThreshold != tertiaryInfo.GenotypeThreshold)
                    {
                        throw new Exception($"Error: Manifest file {FilePath} has multiple STRTargets for locus {locusID} that differ in their length offset, repeat unit length, repeat motif, locus copy number, analytical threshold, stutter threshold, expected genotype, or genotype threshold. Please correct the manifest file syntax.");
                    }
                }
                else
                {
                    STRTargetDict.Add(locusID, targetInfo);
                    STRTertiaryInfo.Add(locusID, tertiaryInfo);
                }
                STRTargets.Add(targetInfo);
            }
            return nextLine;
        }

        /// <summary>
        /// Parses SNP target rows into SNPTargets until the next section title, throwing on a
        /// repeated section, a short row or a bad value. Rows sharing an amplicon ID are all kept
        /// here, and Validate checks them for conflicts.
        /// </summary>
        private string ReadSNPTargetInfoFromFileStream(System.IO.StreamReader reader, int[] SNPColumnIndices, int maxRequiredFieldIndex)
        {
            if (SNPTargets != null)
                throw new Exception($"Error: Target info file {FilePath} has duplicate section '{SNPTargetsSectionTitle}'. Please correct the manifest file syntax.");
            SNPTargets = new List<SNPTargetInfo>();
            string nextLine = null;
            while (reader.Peek() >= 0 && nextLine == null)
            {
                string line = reader.ReadLine().TrimEnd();
                if (line.Length == 0) continue;
                if (line == HeaderSectionTitle || line == STRTargetsSectionTitle || line == SNPTargetsSectionTitle || line == SNPSectionTitle)
                {
                    nextLine = line;
                    continue;
                }
                var splitLine = line.Split('\t');
                if (splitLine.Length <= maxRequiredFieldIndex)
                    throw new Exception($"Error: Target info file {FilePath} has an entry '{line}' with incorrect number of columns. Please correct the manifest file syntax.");
                var ampliconID = splitLine[SNPColumnIndices[0]].Trim();
                var read1PrimerSequence = splitLine[SNPColumnIndices[1]].Trim();
                var read2PrimerSequence = splitLine[SNPColumnIndices[2]].Trim();

                var strandString = splitLine[SNPColumnIndices[3]].Trim();
                // Strand must be exactly "+" or "-", and "-" marks the reverse strand.
                if (strandString != "+" && strandString != "-")
                    throw new Exception($"Unrecognized strand \"{strandString}\" in section {SNPTargetsSectionTitle} of manifest file {FilePath}");
                var reverseStrand = strandString == "-";

                var chromosome = splitLine[SNPColumnIndices[4]].Trim();
                var targetStart = ParseInt(splitLine[SNPColumnIndices[5]].Trim(), "Target Start", SNPTargetsSectionTitle);
                var targetEnd = ParseInt(splitLine[SNPColumnIndices[6]].Trim(), "Target End", SNPTargetsSectionTitle);
                var fullTargetSequence = splitLine[SNPColumnIndices[7]].Trim();

                SNPTargets.Add(new SNPTargetInfo(ampliconID, read1PrimerSequence, read2PrimerSequence, reverseStrand, fullTargetSequence, chromosome, targetStart, targetEnd));
            }
            return nextLine;
        }

        /// <summary>
        /// Parses SNP rows into SNPs, and their copy numbers and thresholds into SNPTertiaryInfo.
        /// It needs SNPTargets already loaded, because each SNP's amplicon ID must name one of
        /// those targets.
        /// </summary>
        private string ReadSNPInfoFromFileStream(System.IO.StreamReader reader, int[] SNPColumnIndices, int maxRequiredFieldIndex)
        {
            if (SNPs != null)
                throw new Exception($"Error: Manifest file {FilePath} has duplicate section '{SNPSectionTitle}'. Please correct the manifest file syntax.");
            if (SNPTargets == null)
                throw new Exception($"Error: Manifest file {FilePath} needs section {SNPTargetsSectionTitle} before section {SNPSectionTitle}. Please correct the manifest file syntax.");

            // Distinct amplicon IDs of the loaded targets, used for the membership test on each
            // SNP row.
            var ampliconIDSet = new HashSet<string>();
            foreach (var info in SNPTargets)
            {
                if (!ampliconIDSet.Contains(info.AmpliconID))
                {
                    ampliconIDSet.Add(info.AmpliconID);
                }
            }

            SNPs = new Dictionary<string, SNPInfo>();
            SNPTertiaryInfo = new Dictionary<string, TertiarySNPInfo>();
            string nextLine = null;
            while (reader.Peek() >= 0 && nextLine == null)
            {
                string line = reader.ReadLine().TrimEnd();
                if (line.Length == 0) continue;
                if (line == HeaderSectionTitle || line == STRTargetsSectionTitle || line == SNPTargetsSectionTitle || line == SNPSectionTitle)
                {
                    nextLine = line;
                    continue;
                }
                var splitLine = line.Split('\t');
                if (splitLine.Length <= maxRequiredFieldIndex)
                    throw new Exception($"ERROR: Manifest file {FilePath} has an entry '{line}' with incorrect number of columns. Please correct the manifest file syntax.");

                var snpID = splitLine[SNPColumnIndices[0]].Trim();
                var snpAmpliconID = splitLine[SNPColumnIndices[1]].Trim();

                var chromosome = splitLine[SNPColumnIndices[3]].Trim();
                var snpPosition = ParseInt(splitLine[SNPColumnIndices[4]].Trim(), SNPColumnNames[4], SNPSectionTitle);

                var snpTypeString = splitLine[SNPColumnIndices[5]].Trim();
                SNPInfo.SNPType type;
                try
                {
                    // Enum.Parse with ignoreCase matches SNPType names in any case and also
                    // accepts numeric text. Failures are rethrown naming the value.
                    type = (SNPInfo.SNPType)Enum.Parse(typeof(SNPInfo.SNPType), snpTypeString, true);
                }
                catch (Exception e)
                {
                    throw new Exception($"ERROR: Unrecognized SNPType \"{snpTypeString}\" in section {SNPSectionTitle} of target info file {FilePath}", e);
                }

                var strandString = splitLine[SNPColumnIndices[6]].Trim();
                if (strandString != "+" && strandString != "-")
                    throw new Exception($"ERROR: Unrecognized strand \"{strandString}\" in section {SNPSectionTitle} of manifest file {FilePath}");
                var reverseStrand = strandString == "-";

                // Both alleles must be a single character after trimming, so an empty cell or a
                // multi-base allele is rejected.
                var referenceAllele = splitLine[SNPColumnIndices[7]].Trim();
                // Alleles are stored as single characters, so anything but one character is
                // rejected.
                if (referenceAllele.Length != 1)
                    throw new Exception($"ERROR: Manifest file {FilePath} has SNP '{snpID}' with invalid reference allele '{referenceAllele}'. Please correct the manifest file syntax.");

                var alternateAllele = splitLine[SNPColumnIndices[8]].Trim();
                if (alternateAllele.Length != 1)
                    throw new Exception($"ERROR: Manifest file {FilePath} has SNP '{snpID}' with invalid alternate allele '{alternateAllele}'. Please correct the manifest file syntax.");

                var referenceAlleleChar = referenceAllele[0];
                var alternateAlleleChar = alternateAllele[0];

                // Checked after the alleles, so a row with both a bad allele and an unknown
                // amplicon reports the allele.
                if (!ampliconIDSet.Contains(snpAmpliconID))
                    throw new Exception($"ERROR: Manifest file {FilePath} has SNP '{snpID}' with invalid ampliconID '{snpAmpliconID}'. Please correct the manifest file syntax.");

                var snpInfo = new SNPInfo(snpID, chromosome, snpPosition, type, reverseStrand, referenceAlleleChar, alternateAlleleChar, snpAmpliconID);

                var snpLocusTypeString = splitLine[SNPColumnIndices[2]].Trim();
                TertiarySNPInfo.SNPLocusType snpLocusType;
                try
                {
                    snpLocusType = (TertiarySNPInfo.SNPLocusType)Enum.Parse(typeof(TertiarySNPInfo.SNPLocusType), snpLocusTypeString, true);
                }
                catch (Exception e)
                {
                    throw new Exception($"ERROR: Unrecognized SNPLocusType \"{snpLocusTypeString}\" in section {SNPSectionTitle} of manifest file {FilePath}", e);
                }

                var locusCopyNumberFemale = ParseUInt(splitLine[SNPColumnIndices[9]].Trim(), SNPColumnNames[9], SNPSectionTitle);
                var locusCopyNumberMale = ParseUInt(splitLine[SNPColumnIndices[10]].Trim(), SNPColumnNames[10], SNPSectionTitle);
                var tertiaryInfo = new TertiarySNPInfo(snpID, locusCopyNumberFemale, locusCopyNumberMale, snpLocusType);

                var thresholdColIndex = SNPColumnIndices[11];
                if (thresholdColIndex != -1 && thresholdColIndex < splitLine.Length && splitLine[thresholdColIndex].Trim() != "")
                    tertiaryInfo.InterpretationThreshold = ParseDouble(splitLine[thresholdColIndex].Trim(), SNPColumnNames[11], SNPSectionTitle);
                thresholdColIndex = SNPColumnIndices[12];
                if (thresholdColIndex != -1 && thresholdColIndex < splitLine.Length && splitLine[thresholdColIndex].Trim() != "")
                    tertiaryInfo.AnalyticalThreshold = ParseDouble(splitLine[thresholdColIndex].Trim(), SNPColumnNames[12], SNPSectionTitle);
                thresholdColIndex = SNPColumnIndices[13];
                if (thresholdColIndex != -1 && thresholdColIndex < splitLine.Length && splitLine[thresholdColIndex].Trim() != "")
                    tertiaryInfo.UnalignedThreshold = ParseDouble(splitLine[thresholdColIndex].Trim(), SNPColumnNames[13], SNPSectionTitle);

                // Both dictionaries are checked before either is changed, so a duplicate SNP
                // throws without leaving one dictionary ahead of the other.
                if (SNPs.ContainsKey(snpInfo.SnpID) || SNPTertiaryInfo.ContainsKey(tertiaryInfo.LocusID))
                    throw new Exception($"ERROR: Manifest has duplicate entry for SNP \"{snpID}\" in section {SNPSectionTitle} for manifest file {FilePath}");
                SNPs.Add(snpInfo.SnpID, snpInfo);
                SNPTertiaryInfo.Add(tertiaryInfo.LocusID, tertiaryInfo);
            }
            return nextLine;
        }

        /// <summary>
        /// Convert.ToUInt32 uses the current culture and throws on empty, non-numeric, negative or
        /// too-large text. Any such failure becomes a RalnedexException naming the field, section
        /// and file.
        /// </summary>
        private uint ParseUInt(string toParse, string fieldName, string section)
        {
            try
            {
                return Convert.ToUInt32(toParse);
            }
            catch (Exception e)
            {
                throw new RalnedexException($"Entry \"{toParse}\" for field \"{fieldName}\" is not valid in section {section} of manifest file {FilePath}", e);
            }
        }

        /// <summary>
        /// Same wrapping for signed 32-bit values, so "-5" is accepted but "2147483648" fails.
        /// </summary>
        private int ParseInt(string toParse, string fieldName, string section)
        {
            try
            {
                return Convert.ToInt32(toParse);
            }
            catch (Exception e)
            {
                throw new RalnedexException($"Entry \"{toParse}\" for field \"{fieldName}\" is not valid in section {section} of manifest file {FilePath}", e);
            }
        }

        /// <summary>
        /// Parsed with the invariant culture, so "0.25" reads as a quarter regardless of the
        /// machine's locale.
        /// </summary>
        private double ParseDouble(string toParse, string fieldName, string section)
        {
            try
            {
                return Convert.ToDouble(toParse, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new RalnedexException($"Entry \"{toParse}\" for field \"{fieldName}\" is not valid in section {section} of manifest file {FilePath}", e);
            }
        }

    }
}
