/*
 * Works out the sex chromosome ploidy of each sample and applies it to variant files.
 * UpdateSamplePloidyInfoWithPredictedPloidy reads the PAR regions once for each distinct genome,
 * then runs the ploidy estimator for every sample whose reference has allosomes.
 * GetPloidyHeaderLines and UpdateVcfWithPloidy record the provided and predicted karyotypes as VCF
 * header lines. GetSexChromosomeKaryotypeFromVcfHeader reads a karyotype back from such a header.
 * ProcessVcfFile rewrites a VCF in place and checks each record's first-sample GT against the
 * chromosome ploidy, leaving calls inside PAR regions alone. WritePloidyVcfFile splits every
 * chromosome at PAR boundaries and writes CNV records for intervals where some sample has ploidy
 * below 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.ClassicBioinfoTools.Tabix;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Ploidy;
using Belvador.SequencingFiles;
using Belvador.SequencingFiles.Vcf;
using System.IO;

namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
	/// <summary>
	/// Holds only the injected collaborators and the temp-file flag, which are set once in the
	/// constructor, so the methods share no mutable state.
	/// </summary>
	public class PloidyCorrector : IPloidyCorrector
	{
		/// <summary>
		/// Header keys for the provided and the predicted karyotype; when a VCF header has both,
		/// the reader below prefers the expected one.
		/// </summary>
		private const string ExpectedSexChromosomeKaryotypeHeader = "##ExpectedSexChromosomeKaryotype";
		private const string PredictedSexChromosomeKaryotypeHeader = "##PredictedSexChromosomeKaryotype";
		public const string ReferenceSexChromosomeKaryotype = "##ReferenceSexChromosomeKaryotype";
		private readonly ILogger _logger;
		private readonly IWorkDoer _workDoer;
		private readonly IPloidyEstimator _ploidyEstimator;
		private readonly ITabixWrapper _tabixWrapper;
		/// <summary>
		/// When true, the ".old" copy that ProcessVcfFile moves each VCF to is kept rather than
		/// deleted.
		/// </summary>
		private readonly bool _retainTempFiles;

		/// <summary>
		/// True if at least one contig is typed Allosome; samples on references with none skip
		/// ploidy estimation entirely.
		/// </summary>
		public static bool HasAllosomes(GenomeMetadata genome)
		{
			return genome.Contigs().Any(sequence => sequence.Type == GenomeMetadata.SequenceType.Allosome);
		}

		/// <summary>
		/// Forwards to the main constructor and keeps only the manager's WorkDoer.
		/// </summary>
		[Obsolete("Pass WorkDoer (WorkManager.WorkDoer)")]
		public PloidyCorrector(ILogger logger, IWorkManager workManager, IPloidyEstimator ploidyEstimator,
			ITabixWrapper tabixWrapper, bool retainTempFiles)
			: this(logger, workManager.WorkDoer, ploidyEstimator, tabixWrapper, retainTempFiles)
		{
		}

		public PloidyCorrector(ILogger logger, IWorkDoer workDoer, IPloidyEstimator ploidyEstimator,
			ITabixWrapper tabixWrapper, bool retainTempFiles)
		{
			_logger = logger;
			_workDoer = workDoer;
			_ploidyEstimator = ploidyEstimator;
			_tabixWrapper = tabixWrapper;
			_retainTempFiles = retainTempFiles;
		}


		/// <summary>
		/// Returns the same per-sample ploidyInfo objects it passes to the estimator, so the result
		/// carries whatever the estimator recorded; samples without allosomes come back untouched,
		/// with an info log.
		/// </summary>
		public SampleSet<SamplePloidyInfo> UpdateSamplePloidyInfoWithPredictedPloidy(IDirectoryLocation workingDirectory, SampleSet<Bam> bams,
			SampleSet<GenomeMetadata> genomes, SampleSet <SamplePloidyInfo> ploidyInfos)
		{
			// Collecting the genomes into a HashSet means the PAR file is loaded once per distinct
			// reference even when many samples share it; parRegions[genome] below depends on that
			// lookup.
			var parRegions = GetParRegions(new HashSet<GenomeMetadata>(genomes.Values));
			return bams.Join(genomes, ploidyInfos,
				(sampleInfo, bam, genome, ploidyInfo) =>
				{
					if (!HasAllosomes(genome))
					{
						_logger.Info($"Sample '{sampleInfo.Id}': reference genome '{genome.Name}' has no allosomes. No ploidy correction will be performed");
						return ploidyInfo;
					}
					// Each sample gets its own working subdirectory named after its sample id.
					var outputDirectory = workingDirectory.CreateSubdirectory(sampleInfo.Id);
					EstimatePloidyFromBam(outputDirectory, bam.BamFile.FullName, ploidyInfo, genome, parRegions[genome]);
					return ploidyInfo;
				});
		}

		/// <summary>
		/// Emits a tab-separated BED line (chr, start, end, the literal "ploidy", value), but only
		/// when the predicate accepts the ploidy.
		/// </summary>
		private static void WritePloidyBedLine(BgzipOrStreamWriter writer, string chr, long start, long end, int ploidy, Func<int, bool> includePloidy)
		{
			if (includePloidy(ploidy))
				writer.WriteLine($"{chr}\t{start}\t{end}\tploidy\t{ploidy}");
		}

		// Interface for internal worker function. Functions implementing this should handle calling writer.WriteLine, i.e. the overall file format, as well as the condition on whether to include a certain ploidy
		private delegate void InternalWritePloidyLine(string chromosome, long zeroBasedStartInclusive, long zeroBasedEndExclusive, SampleSet<int?> ploidy);

		/// <summary>
		/// Gives the chromosome's position in the reference, which WritePloidyFile uses to sort
		/// chromosomes into genome order.
		/// </summary>
		private static int GetChromosomeIndex(GenomeMetadata genome, string chr)
		{
			return genome.GetSequence(chr).Index;
		}

		// Given ploidy data for a set of samples, write this ploidy to a file. This loops through each chromosome for each sample, outputs ploidy in efficient intervals per those provided per sample (which may be identical for all samples or not at all)
		private static void WritePloidyFile(SampleSet<Dictionary<string, int>> ploidiesPerChromosome, GenomeMetadata genome, Dictionary<string, List<Interval>> parIntervals, InternalWritePloidyLine writePloidyLine)
		{
			// Per-sample PAR ploidy is X+Y, or null when the genome has no identifiable X/Y or the
			// sample sets neither.
			var parPloidies = ploidiesPerChromosome.SelectData(chromosomePloidy => CalculateParPloidy(chromosomePloidy, genome));
			//Consider chromosomes in numeric order, just in case
			var chromosomes = ploidiesPerChromosome.SampleData.SelectMany(chromosomePloidy => chromosomePloidy.Keys).Distinct().ToList();
			// Chromosomes are the union of keys across all samples, ordered by reference index
			// rather than by name.
			chromosomes.Sort((strA, strB) => GetChromosomeIndex(genome, strA).CompareTo(GetChromosomeIndex(genome, strB)));
			foreach (var chromosome in chromosomes)
			{
				// A sample with no setting for this chromosome contributes null, which the VCF
				// writer prints as ".".
				var thisChromPloidy = ploidiesPerChromosome.SelectData(chromosomePloidy => chromosomePloidy.ContainsKey(chromosome) ? chromosomePloidy[chromosome] : (int?) null);
				var chromosomeInfo = genome.GetSequence(chromosome);

				long currentIntervalStart = 0;
				var currentIntervalPloidies = thisChromPloidy;
				// Regions are walked in the order the BED listed them; chromosomes without PAR
				// entries go straight to the single full-length line below.
				var parRegions = parIntervals.ContainsKey(chromosome) ? parIntervals[chromosome] : new List<Interval>();
				foreach (var parRegion in parRegions)
				{
					// Switch to the PAR ploidy at the start of the PAR region
					if (DifferentPloidies(currentIntervalPloidies, parPloidies))
					{
						// Skips an empty leading interval, for example when the PAR starts at
						// position 1 (0 == 0) or directly after a previous PAR.
						if (parRegion.OneBasedStart - 1 > currentIntervalStart)
							writePloidyLine(chromosome, currentIntervalStart, parRegion.OneBasedStart - 1, currentIntervalPloidies);
						currentIntervalStart = parRegion.OneBasedStart - 1;
						currentIntervalPloidies = parPloidies;
					}
					// Resume normal ploidy at the end of the PAR region
					if (DifferentPloidies(currentIntervalPloidies, thisChromPloidy))
					{
						// A 1-based inclusive end equals the 0-based exclusive end, so OneBasedEnd
						// is used unchanged; e.g. PAR [11,20] closes at 20.
						writePloidyLine(chromosome, currentIntervalStart, parRegion.OneBasedEnd, currentIntervalPloidies);
						currentIntervalStart = parRegion.OneBasedEnd;
						currentIntervalPloidies = thisChromPloidy;
					}
				}

				// Writes the tail after the last PAR with the normal ploidy; nothing is written if
				// a PAR ran to the chromosome end.
				if (currentIntervalStart < chromosomeInfo.Length)
					writePloidyLine(chromosome, currentIntervalStart, chromosomeInfo.Length, thisChromPloidy);
			}
		}

		/// <summary>
		/// A null SexPloidyInfo becomes an empty settings map, so that sample's ploidy is null on
		/// every chromosome and in the PAR.
		/// </summary>
		private static void WritePloidyFile(SampleSet<SexPloidyInfo> infos, GenomeMetadata genome, Dictionary<string, List<Interval>> parIntervals, InternalWritePloidyLine writePloidyLine)
		{
			WritePloidyFile(infos.SelectData(info => info?.GetChromosomePloidySettings(genome) ?? new Dictionary<string, int> {}),
				genome, parIntervals, writePloidyLine);
		}

		/// <summary>
		/// Reports a difference when Except leaves any element of ploidiesA unmatched in ploidiesB;
		/// only that direction is checked.
		/// </summary>
		private static bool DifferentPloidies(SampleSet<int?> ploidiesA, SampleSet<int?> ploidiesB)
		{
			return ploidiesA.Except(ploidiesB).Any();
		}

		/// <summary>
		/// Takes the PAR regions from PARv5.bed in the genome's annotation directory, or uses none
		/// if the file is absent.
		/// </summary>
		private void WritePloidyVcfFile(BgzipOrStreamWriter writer, SampleSet<SexPloidyInfo> samplePloidies, GenomeMetadata genome)
		{
			WritePloidyVcfFile(writer, samplePloidies, genome, GetParRegions(genome));
		}

		/// <summary>
		/// Output holds only the END INFO and CN FORMAT definitions plus one CNV record per
		/// interval in which at least one sample has ploidy 0 or 1; every sample still gets a CN
		/// column in that record.
		/// </summary>
		internal static void WritePloidyVcfFile(BgzipOrStreamWriter writer, SampleSet<SexPloidyInfo> samplePloidies, GenomeMetadata genome, Dictionary<string, List<Interval>> parIntervals)
		{
			// The sample order is fixed once and used both for the VCF column names and for the
			// genotype columns, so CN values line up with their samples.
			var sampleInfos = samplePloidies.SampleInfos.ToList();
			using (var vcfWriter = new VcfWriter(writer, sampleInfos.Select(sampleInfo => sampleInfo.Id)))
			{
				const string endHeader = "##INFO=<ID=END,Number=1,Type=Integer,Description=\"End position of the variant described in this record\">";
				const string cnHeader = "##FORMAT=<ID=CN,Number=1,Type=Integer,Description=\"Copy number genotype for imprecise events\">";
				vcfWriter.AddHeaderLine(endHeader);
				vcfWriter.AddHeaderLine(cnHeader);

				WritePloidyFile(samplePloidies, genome, parIntervals, (chromosome, zeroBasedStartInclusive, zeroBasedEndExclusive, ploidies) =>
				{
					// Skip ploidies of 2 or more, or NA
					if (ploidies.SampleData.All(ploidy => ploidy >= 2 || ploidy == null))
						return;
					// POS takes the interval's zeroBasedStartInclusive value and END its
					// zeroBasedEndExclusive value, both cast or printed without adjustment.
					var variant = new VcfVariant();
					variant.ReferenceName = chromosome;
					variant.ReferencePosition = (int)zeroBasedStartInclusive;
					variant.Identifier = ".";
					variant.ReferenceAllele = "N";
					variant.VariantAlleles = new[]{ "<CNV>"};
					variant.HasQuality = false;
					variant.Filters = "PASS";
					variant.InfoTagOrder = new[] { "END" };
					variant.InfoFields = new Dictionary<string, string>
					{
						["END"] = $"{zeroBasedEndExclusive}"
					};

					variant.GenotypeTagOrder = new[] { "CN" };
					variant.GenotypeColumns = new List<Dictionary<string, string>>();
					foreach (var sampleInfo in sampleInfos)
					{
						// Missing ploidy (null) prints as "."; a sample with ploidy 2 still shows
						// CN=2 when another sample triggered the record.
						var ploidy = ploidies[sampleInfo];
						variant.GenotypeColumns.Add(new Dictionary<string, string>
						{
							["CN"] = ploidy == null ? "." : $"{ploidy.Value}"
						});
					}
					vcfWriter.WriteVariant(variant);
				});
			}
		}

		// Write a VCF file containing a header with all sex chromosome karyotypes and a single record that includes named regions with anomalous karyotypes
		public static void WritePloidyVcfFile(BgzipOrStreamWriter writer, SampleSet<SexPloidyInfo> samplePloidies, GenomeMetadata genome, IFileLocation parBed)
		{
			// Same output, but the PAR regions come from an explicit BED file instead of the
			// genome's annotation directory.
			WritePloidyVcfFile(writer, samplePloidies, genome, LoadParRegionsFromBed(parBed.FullName));
		}

		/// <summary>
		/// The writer is disposed before indexing, so the tabix index is built over the finished
		/// file.
		/// </summary>
		public void WritePloidyVcfFile(Vcf vcf, SampleSet<SexPloidyInfo> samplePloidies, GenomeMetadata genome)
		{
			// If it's a VCF or a GVCF, we need to provide it with a header
			using (var writer = new BgzipOrStreamWriter(vcf.VcfFile.FullName))
				WritePloidyVcfFile(writer, samplePloidies, genome);

			_tabixWrapper.BuildTabixIndex(vcf.VcfFile, Belvador.ClassicBioinfoTools.Tabix.TabixFileType.Vcf);
		}

		/// Calculates the PAR region ploidy. Returns null if no ploidies are given or if
		/// chromosomes X and Y cannot be identified
		private static int? CalculateParPloidy(Dictionary<string, int> chromosomePloidySettings, GenomeMetadata genome)
		{
			GenomeMetadata.SequenceMetadata chrX;
			if (!genome.TryGetChromosomeX(out chrX))
				return null;
			GenomeMetadata.SequenceMetadata chrY;
			if (!genome.TryGetChromosomeY(out chrY))
				return null;

			// Neither X nor Y specified
			if (!chromosomePloidySettings.ContainsKey(chrX.Name) && !chromosomePloidySettings.ContainsKey(chrY.Name))
				return null;

			int ploidyX;
			int ploidyY;
			if (!chromosomePloidySettings.TryGetValue(chrX.Name, out ploidyX)
			    || !chromosomePloidySettings.TryGetValue(chrY.Name, out ploidyY))
				throw new RalnedexException("Both ploidy X and ploidy Y must be specified. Only one was specified.");
			return ploidyX + ploidyY;
		}

		/// <summary>
		/// Adds the same PLOIDY_CONFLICT FILTER definition that WriteUpdatedHeader inserts, whose
		/// ID equals FilterString.
		/// </summary>
		public static void AddFilterToHeader(ITabixWrapper tabixWrapper, Vcf vcf)
		{
			const string headerKey = @"##FILTER=<ID=PLOIDY_CONFLICT,Description=""Genotype call from variant caller not consistent with chromosome ploidy"">";
			tabixWrapper.AddOrReplaceHeadersInVcf(vcf, headerKey.ToEnumerable());
		}

		/// <summary>
		/// Print the sex chromosome karyotype for the inpput ploidy combination
		/// </summary>
		private static string PrintPloidy(int ploidyX, int ploidyY)
		{
			return $"X{ploidyX}, Y{ploidyY}";
		}

		/// <summary>
		/// Print the sex chromosome karyotype for the inpput ploidy combination
		/// </summary>
		public static string PrintPloidy(string prettyPrintPloidy)
		{
			var sexPloidy = GetSexPloidy(prettyPrintPloidy);
			return PrintPloidy(sexPloidy.PloidyX, sexPloidy.PloidyY);
		}

		/// <summary>
		/// Convert a pair of X,Y ploidies to an XY string e.g. pretty print ploidyX=1 ploidyY=2 => XYY
		/// </summary>
		public static string PrettyPrintPloidy(int ploidyX, int ploidyY)
		{
			if (ploidyX < 0 || ploidyY < 0)
				throw new ArgumentException($"Each ploidy must be >= 0. Inputs {nameof(ploidyX)}:{ploidyX:d}, {nameof(ploidyY)}:{ploidyY:d}");
			var xString = new string('X', ploidyX);
			var yString = new string('Y', ploidyY);
			return xString + yString;
		}

		/// <summary>
		/// Get the sex chromosome karyotype metadata lines from a SamplePloidyInfo
		/// </summary>
		public List<string> GetPloidyHeaderLines(SamplePloidyInfo info, string sampleIdSuffix = "")
		{
			if (sampleIdSuffix == null) throw new ArgumentNullException(nameof(sampleIdSuffix));
			var ploidyHeaderLines = new List<string>();

			if (info.IsPloidyProvided)
			{
				// Relies on IsPloidyProvided meaning both provided values are set; .Value throws
				// otherwise. The same holds for the predicted values below.
				var expectedKaryotype = GetPloidyHeaderLine(ExpectedSexChromosomeKaryotypeHeader, sampleIdSuffix, info.ProvidedPloidyX.Value, info.ProvidedPloidyY.Value, "provided");
				ploidyHeaderLines.Add(expectedKaryotype);
			}
			else
			{
				LogMissingSexKaryotype(sampleIdSuffix, "provided");
			}

			if (info.IsPloidyPredicted)
			{
				var predictedKaryotype = GetPloidyHeaderLine(PredictedSexChromosomeKaryotypeHeader, sampleIdSuffix, info.PredictedPloidyX.Value, info.PredictedPloidyY.Value, "predicted");
				ploidyHeaderLines.Add(predictedKaryotype);
			}
			else
			{
				LogMissingSexKaryotype(sampleIdSuffix, "predicted");
			}

			return ploidyHeaderLines;
		}

		private void LogMissingSexKaryotype(string sampleIdSuffix, string ploidySource)
		{
			_logger.Info($"Sex karyotype for sample {GetSampleIdWithSpaceForLogging(sampleIdSuffix)}was not {ploidySource}");
		}

		private string GetPloidyHeaderLine(string headerKey, string sampleIdSuffix, int ploidyX, int ploidyY, string ploidySource)
		{
			var line = $"{headerKey}{sampleIdSuffix}={PrettyPrintPloidy(ploidyX, ploidyY)}";
			_logger.Info($"Adding {ploidySource} sex karyotype for sample {GetSampleIdWithSpaceForLogging(sampleIdSuffix)}to vcf header: " + $"{PrintPloidy(ploidyX, ploidyY)}");
			return line;
		}

		/// <summary>
		/// Adds a trailing space so log text reads "sample S1 was ..."; with no suffix nothing is
		/// inserted, and the message templates supply no space of their own.
		/// </summary>
		private static string GetSampleIdWithSpaceForLogging(string keySuffix)
		{
			return !keySuffix.IsNullOrEmpty() ? $"{keySuffix} " : keySuffix;
		}

		/// <summary>
		/// Writes the karyotype header lines into the existing VCF through the tabix wrapper and
		/// returns the Vcf that the wrapper gives back.
		/// </summary>
		public Vcf UpdateVcfWithPloidy(SamplePloidyInfo info, string genomeVcfPath, string sampleIdForSuffix="")
		{
			var ploidyHeaderLines = GetPloidyHeaderLines(info, sampleIdForSuffix);
			var vcf = new Vcf(new FileLocation(genomeVcfPath));
			return _tabixWrapper.AddOrReplaceHeadersInVcf(vcf, ploidyHeaderLines);
		}

		// Get's the ploidy from a gVCF or input VCF file in a sample's working directory
		public static SexPloidyInfo GetSexChromosomeKaryotypeFromVcfHeader(IFileLocation vcf)
		{
			var sexChromosomeKaryotypeInHeader = GetSexChromosomeKaryotypeFromVcfHeader(vcf.FullName);
			if (sexChromosomeKaryotypeInHeader == null) return null;
			return GetSexPloidy(sexChromosomeKaryotypeInHeader);
		}

		/// <summary>
		/// Counts x and y case-insensitively and ignores every other character, so "XXY" and "xxy"
		/// both give X=2, Y=1.
		/// </summary>
		public static SexPloidyInfo GetSexPloidy(string sexChromosomeKaryotype)
		{
			var lower = sexChromosomeKaryotype.ToLowerInvariant();
			var ploidyX = lower.Count(letter => letter == 'x');
			var ploidyY = lower.Count(letter => letter == 'y');
			return new SexPloidyInfo(ploidyX, ploidyY);
		}

		/// <summary>
		/// An expected-karyotype line returns at once; a predicted one is only remembered as a
		/// fallback, with the last one winning if there are several. StartsWith also matches keys
		/// carrying a sample suffix, and Split('=')[1] takes the text after the first '='.
		/// </summary>
		public static string GetSexChromosomeKaryotypeFromVcfHeader(string vcfPath)
		{
			string predictedSexChromosomeKaryotype = null;
			using (var reader = new VcfReader(vcfPath, true, false))
			{
				foreach (var headerLine in reader.HeaderLines)
				{
					if (headerLine.StartsWith(ExpectedSexChromosomeKaryotypeHeader))
					{
						return headerLine.Split('=')[1];
					}
					if (headerLine.StartsWith(PredictedSexChromosomeKaryotypeHeader))
					{
						predictedSexChromosomeKaryotype = headerLine.Split('=')[1];
					}
				}
			}

			return predictedSexChromosomeKaryotype;
		}

		public delegate void WritelineHandler(string message);

		/// <summary>
		/// Copies the header, dropping any existing PLOIDY_CONFLICT line and writing a fresh one
		/// exactly once. It goes just after the first run of FILTER lines, or before the last
		/// header line if there are none. Trace [fileformat, FILTER=A, INFO, CHROM]: FILTER=A sets
		/// the found flag, INFO triggers the new line before itself, and CHROM is copied plainly.
		/// </summary>
		private static void WriteUpdatedHeader(VcfReader reader, WritelineHandler writeline)
		{
			const string filterHeader = @"##FILTER=<ID=PLOIDY_CONFLICT,Description=""Genotype call from variant caller not consistent with chromosome ploidy"">";
			var foundFilterHeaders = false;
			var needToWriteFilterHeader = false;

			for (var originalHeaderIdx = 0; originalHeaderIdx < reader.HeaderLines.Count; originalHeaderIdx++)
			{
				var headerLine = reader.HeaderLines[originalHeaderIdx];

				// If it's already there, skip it (it is written again below)
				if (headerLine.StartsWith("##FILTER=<ID=PLOIDY_CONFLICT"))
					continue;
				// See where the FILTER headers are
				if (headerLine.StartsWith("##FILTER="))
					foundFilterHeaders = true;
				// If we found FILTER headers before, but just passed them, then add in the PLOIDY_CONFLICT header
				else if (foundFilterHeaders && !needToWriteFilterHeader)
				{
					// Once this flag is set, the end-of-header branch below writes no second copy.
					needToWriteFilterHeader = true;
					writeline(filterHeader);
				}
				// If it's at the end of the headers, and we haven't done it yet, write it!
				if ((originalHeaderIdx == reader.HeaderLines.Count - 1) && !needToWriteFilterHeader)
				{
					// Fallback for headers with no FILTER lines: the filter is written ahead of
					// the final header line, which is then copied as usual.
					needToWriteFilterHeader = true;
					writeline(filterHeader);
				}
				writeline(headerLine);
			}
		}
		/// <summary>
		/// Locates the reference directory through the FASTA path of the first contig, so a genome
		/// with no contigs makes First() throw.
		/// </summary>
		public Dictionary<string, List<Interval>> GetParRegions(GenomeMetadata genome)
		{
			return GetParRegionsFromFasta(genome.Contigs().First().FastaPath);
		}
		/// <summary>
		/// Builds one PAR map per genome in the set, keyed by the genome itself.
		/// </summary>
		public Dictionary<GenomeMetadata, Dictionary<string, List<Interval>>> GetParRegions(ISet<GenomeMetadata> genomes)
		{
			var regionsByGenome = new Dictionary<GenomeMetadata, Dictionary<string, List<Interval>>>();
			foreach (var genome in genomes)
				regionsByGenome[genome] = GetParRegions(genome);
			return regionsByGenome;
		}

		/// <summary>
		/// Returns an empty map when there is no annotation directory or no PARv5.bed; with an
		/// empty map, PAR handling in both ploidy correction and ploidy file writing does nothing.
		/// </summary>
		public Dictionary<string, List<Interval>> GetParRegionsFromFasta(string fastaPath)
		{
			var genomeDir = new ReferenceGenomeFactory().GetReferenceGenome(new FileLocation(fastaPath).Directory);

			var annotationDir = genomeDir.AnnotationDirectory?.FullName;
			if (annotationDir == null) return new Dictionary<string, List<Interval>>();
			var parPath = Path.Combine(annotationDir, "PARv5.bed");
			if (!File.Exists(parPath))
			{
				_logger.Info($"Note: PARv5.bed not found at '{parPath}'- not treating PAR regions specially in ploidy correction");
				return new Dictionary<string, List<Interval>>();
			}
			return LoadParRegionsFromBed(parPath);
		}

		// Loads par regions from *.bed
		public static Dictionary<string, List<Interval>> LoadParRegionsFromBed(string parBed)
		{
			using (var fs = new FileStream(parBed, FileMode.Open, FileAccess.Read))
			using (var reader = new StreamReader(fs))
				return LoadParRegionsFromBed(reader);
		}

		/// <summary>
		/// Splits on any whitespace and skips lines with fewer than three columns, such as blank
		/// lines. A non-numeric start or end makes int.Parse throw. Example: "chrX 60000 2699520"
		/// becomes Interval(60001, 2699520). Regions stay in file order per contig, and that order
		/// is the one WritePloidyFile walks.
		/// </summary>
		public static Dictionary<string, List<Interval>> LoadParRegionsFromBed(TextReader reader)
		{
			var regions = new Dictionary<string, List<Interval>>();
			for (;;)
			{
				var line = reader.ReadLine();
				if (line == null)
					break;
				var columns = line.Split();
				if (columns.Length < 3)
					continue;
				var contig = columns[0];
				var start = int.Parse(columns[1]);
				var end = int.Parse(columns[2]);
				if (!regions.ContainsKey(contig))
					regions[contig] = new List<Interval>();
				// BED file standard is 0-based, half-open coordinates - these are converted to 1-based, inclusive coordinates from this point onward
				regions[contig].Add(new Interval(start + 1, end));
			}

			return regions;
		}

		/// <summary>
		/// Passes the call straight through to the ploidy estimator.
		/// </summary>
		public Dictionary<string, ChromosomeCoverageInfo> GetCoverageByChromsome(IDirectoryLocation workingDirectory, string bamPath, GenomeMetadata genome)
		{
			return _ploidyEstimator.GetCoverageByChromsome(workingDirectory, bamPath, genome);
		}

		/// <summary>
		/// After estimation, compares the provided and predicted karyotypes only when both exist,
		/// and logs a warning, stating the provided one is used, if X or Y differs.
		/// </summary>
		public void EstimatePloidyFromBam(IDirectoryLocation workingDirectory, string bamPath, SamplePloidyInfo info, GenomeMetadata genome, Dictionary<string, List<Interval>> parIntervals)
		{
			_ploidyEstimator.EstimatePloidyFromBam(workingDirectory, bamPath, info, genome, parIntervals);

			if (!info.IsPloidyProvided || !info.IsPloidyPredicted)
				return;
			if (info.ProvidedPloidyX != info.PredictedPloidyX
			    || info.ProvidedPloidyY != info.PredictedPloidyY)
				_logger.Warn("Mismatch between " +
				             $"provided ploidy ({PrintPloidy(info.ProvidedPloidyX.Value, info.ProvidedPloidyY.Value)}) and " +
				             $"predicted ploidy ({PrintPloidy(info.PredictedPloidyX.Value, info.PredictedPloidyY.Value)}). The provided ploidy will be used for ploidy correction.");
		}

		/// <summary>
		/// Looks only at the first sample's GT. Records are copied verbatim when their chromosome
		/// has no ploidy setting, when they lack a sample column or GT, or when they fall in a PAR.
		/// Only records that exceed the ploidy, or sit on a ploidy-0 chromosome, are re-serialized.
		/// </summary>
		public void ProcessVcfFile(VcfReader reader, SamplePloidyInfo info, Dictionary<string, List<Interval>> parIntervals, WritelineHandler writeline, GenomeMetadata genome)
		{
			string originalLine = null;
			VcfVariant variant = null;
			while (reader.GetNextVariant(ref variant, ref originalLine))
			{
				// Check whether we should do normalization
				var chromosomePloidySettings = info.GetChromosomePloidySettings(genome);
				if (!chromosomePloidySettings.ContainsKey(variant.ReferenceName) || variant.GenotypeColumns.Count < 1 || !variant.GenotypeColumns[0].ContainsKey("GT"))
				{
					writeline(originalLine);
					continue;
				}

				// If the variant is in a par region, skip it
				if (parIntervals.ContainsKey(variant.ReferenceName))
				{
					// A linear scan over this chromosome's PAR intervals; the first hit marks the
					// record as PAR.
					var inPar = false;
					foreach (var parRegion in parIntervals[variant.ReferenceName])
					{
						// ReferencePosition is compared against the 1-based PAR start and end,
						// both inclusive.
						if (variant.ReferencePosition >= parRegion.OneBasedStart && variant.ReferencePosition <= parRegion.OneBasedEnd)
						{
							inPar = true;
							break;
						}
					}
					if (inPar)
					{
						writeline(originalLine);
						continue;
					}
				}

				// Get the general ploidy and GT
				var generalPloidy = chromosomePloidySettings[variant.ReferenceName];
				var gt = variant.GenotypeColumns[0]["GT"];

				// Check Ploidy of this chromosome - count number of alleles
				var gtPloidy = 0;
				// Allele count comes from character positions 0 and 2, so "0/1" counts 2, "1"
				// counts 1 and "./1" counts 1; multi-digit allele indexes are not parsed.
				if (char.IsDigit(gt[0])) gtPloidy++;
				if (gt.Length > 2 && char.IsDigit(gt[2])) gtPloidy++;

				// Examples on a ploidy-1 chromosome: "1/1" counts 2 > 1 and becomes "1"; "0/1"
				// counts 2 but its alleles differ, so it gets PLOIDY_CONFLICT. On a ploidy-0
				// chromosome every record with GT is filtered, even "." (count 0).
				if (generalPloidy == 0 || gtPloidy > generalPloidy)
				{
					// gt[2] is in range here: with generalPloidy 1, reaching this branch needs
					// gtPloidy 2, which needs length above 2, and for ploidy 0 the && stops before
					// the index.
					if (generalPloidy == 1 && gt[0] == gt[2])
						variant.GenotypeColumns[0]["GT"] = gt.Substring(0, 1);
					else
						variant.AddFilter(FilterString);
					// A changed record is written from the parsed variant; untouched records keep
					// their original text exactly.
					writeline(variant.ToString());
				}
				else
					writeline(originalLine);
			}
		}

		/// <summary>
		/// Rewrites the VCF in place: the original is moved to "&lt;path&gt;.old", read back from
		/// there, and the output goes to the original path. A missing input only logs a warning.
		/// </summary>
		public void ProcessVcfFile(string vcfPath, SamplePloidyInfo info, Dictionary<string, List<Interval>> parRegions, GenomeMetadata genome)
		{
			_logger.Info(">>> Ploidy corrector: Processing {0}", vcfPath);

			if (!File.Exists(vcfPath))
			{
				_logger.Warn("* Warning: Skipping non-existent file '{0}'", vcfPath);
				return;
			}

			// Name under which the original VCF is kept
			var unfilteredVcfPath = vcfPath + ".old";

			// Move the current VCF out of the way
			if (File.Exists(unfilteredVcfPath))
				File.Delete(unfilteredVcfPath);
			// Any stale ".old" file was deleted first because File.Move throws when the
			// destination already exists.
			File.Move(vcfPath, unfilteredVcfPath);

			// Depending on the file name, we may have to edit the header
			var isVcf = vcfPath.EndsWith(".vcf");

			// Open input / output files
			using (var reader = new VcfReader(unfilteredVcfPath, false, true))
			using (var writer = new BgzipOrStreamWriter(vcfPath))
			{
				// Only paths ending in ".vcf" get the PLOIDY_CONFLICT header inserted; other
				// names, such as ".vcf.gz", have their header copied unchanged.
				if (isVcf)
					WriteUpdatedHeader(reader, writer.WriteLine);
				else
					foreach (var headerLine in reader.HeaderLines) writer.WriteLine(headerLine);
				ProcessVcfFile(reader, info, parRegions, writer.WriteLine, genome);
			}

			// Remove all of the temp files
			if (!_retainTempFiles)
				new FileLocation(unfilteredVcfPath).Delete();
		}
		/// <summary>
		/// FILTER ID added to conflicting records in ProcessVcfFile; it matches the ID in the
		/// header lines written by WriteUpdatedHeader and AddFilterToHeader.
		/// </summary>
		public static string FilterString = "PLOIDY_CONFLICT";
		// Includes only bed regions with a ploidy below 2
		static readonly Func<int, bool> StarlingIncludeBedLine = ploidy => ploidy < 2;
	}
}
