/*
 * Predicts a sample's sex ploidy from read coverage: it runs Manta's GetChromDepth on a BAM
 * through the work doer, reads back one median depth per contig, and compares chrX and chrY depth
 * with a baseline median depth. GetCoverageByChromsome gives every genome contig a zero entry
 * before the tool output fills MedianDepth, so EstimatePloidyFromBam can index any contig by name.
 * The estimate is written into the caller's SamplePloidyInfo as PredictedPloidy. When no call can
 * be made, PredictedPloidy is left as it was and only a log message is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Belvador.SequencingFiles;

namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
    public class PloidyEstimator : IPloidyEstimator
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly string _samtoolsPath;
        /// <summary>
        /// When false, the .median file written by GetChromDepth is deleted once it has been
        /// parsed.
        /// </summary>
        private readonly bool _retainTempFiles;
        private readonly ICommandManager _commandManager;

        /// <summary>
        /// Kept for callers that hold an IWorkManager; it only forwards that manager's WorkDoer to
        /// the main constructor.
        /// </summary>
        [Obsolete("Pass WorkDoer")]
        public PloidyEstimator(ILogger logger, IWorkManager workManager, string samtoolsPath, bool retainTempFiles, ICommandManager commandManager) : this(logger, workManager.WorkDoer, samtoolsPath, retainTempFiles, commandManager) { }

        public PloidyEstimator(ILogger logger, IWorkDoer workDoer, string samtoolsPath, bool retainTempFiles, ICommandManager commandManager)
        {
            _logger = logger;
            _workDoer = workDoer;
            _samtoolsPath = samtoolsPath;
            _retainTempFiles = retainTempFiles;
            _commandManager = commandManager;
        }

        public void EstimatePloidyFromBam(IDirectoryLocation workingDirectory, string bamPath, SamplePloidyInfo info, GenomeMetadata genome,
            Dictionary<string, List<Interval>> parIntervals)
        {
            // Every genome contig has an entry here. Contigs the tool did not report, or every
            // contig when not on Linux, keep MedianDepth 0.
            Dictionary<string, ChromosomeCoverageInfo> results = GetCoverageByChromsome(workingDirectory, bamPath, genome);

            var autosomeMedianDepths = new List<float>();
            var chrToLookAt = new List<float>();

            foreach (GenomeMetadata.SequenceMetadata chrom in genome.Contigs())
            {
                // Every contig goes into chrToLookAt, including X, Y and any contig that produced
                // no depth line and so still reads 0.
                float medianDepth = results[chrom.Name].MedianDepth;
                chrToLookAt.Add(medianDepth);
                if (chrom.IsAutosome())
                {

                    autosomeMedianDepths.Add(medianDepth);
                }

            }

            // don't use median of X and Y for calculating base ploidy when autosomes are available
            if (autosomeMedianDepths.Count > 1)
            {
                // With two or more autosomes the baseline comes from autosomes only. With one or
                // none, all contigs, X and Y included, form the baseline.
                chrToLookAt = autosomeMedianDepths;
            }

            // Only reached when the genome has no contigs, since every contig was added to the
            // list above.
            if (chrToLookAt.Count < 1)
            {
                string message = "Not estimating sample sex; no chrX/chrY coverage available";
                if (info.IsPloidyProvided)
                    _logger.Info(message);
                else
                    _logger.Warn(message);

                return;
            }

            // Sorting lets index Count/2 act as the median. For an even count this is the upper
            // middle value; with 22 autosomes it is index 11, the 12th smallest depth.
            chrToLookAt.Sort();

            // in normal male samples, X will have depth 1x while chr1 will have depth 2x, so must use median depth of all contigs as the base coverage
            float baseMedianDepth = chrToLookAt[chrToLookAt.Count / 2];

            float chromXRatio = float.NaN;
            float chromYRatio = float.NaN;
            // X and Y names match case-insensitively, with or without a chr prefix, and a name not
            // found leaves its ratio NaN. If the baseline is 0, a positive depth gives infinity
            // rather than NaN, and infinity fails every threshold below.
            foreach (string chromosome in results.Keys)
            {
                string lowercaseChromosome = chromosome.ToLowerInvariant();
                // create ratios of 0 depth to base coverage it is undefined, so will be NaN
                float ratio = results[chromosome].MedianDepth / baseMedianDepth;
                if (lowercaseChromosome == "x" || lowercaseChromosome == "chrx")
                    chromXRatio = ratio;
                else if (lowercaseChromosome == "y" || lowercaseChromosome == "chry")
                    chromYRatio = ratio;
            }

            // When not on Linux every depth stays 0, so both ratios are 0/0, which is NaN, and
            // this branch returns.
            if (Double.IsNaN(chromXRatio) || Double.IsNaN(chromYRatio))
            {
                string message = "Not estimating sample sex; no chrX/chrY coverage available";
                if (info.IsPloidyProvided)
                    _logger.Info(message);
                else
                    _logger.Warn(message);
                return;
            }

            // Example: with baseline 30, X 30 and Y 2 give ratios 1.0 and 0.067, which is a female
            // call. X 15 and Y 14 give 0.5 and 0.467, which is a male call.
            if (chromXRatio >= 0.725 && chromXRatio <= 1.25 && chromYRatio <= 0.35)
            {
                info.PredictedPloidy = SexPloidyInfo.NormalFemale;
            }
            // This test runs after the female test, so at the shared boundary X = 0.725 and Y =
            // 0.35 the male call overwrites the female one.
            if (chromXRatio >= 0.3 && chromXRatio <= 0.725 && chromYRatio >= 0.35 && chromYRatio <= 0.9)
            {
                info.PredictedPloidy = SexPloidyInfo.NormalMale;
            }

            // Ratios outside both windows leave PredictedPloidy untouched. The message is only a
            // warning when no provided ploidy exists.
            if (!info.IsPloidyPredicted)
            {
                string message =
                    $"Unable to estimate sample sex for {bamPath}; chrX/chrY coverage ratios {chromXRatio:F3} and {chromYRatio:F3}.";

                if (info.IsPloidyProvided)
                    _logger.Info(message);
                else
                    _logger.Warn("No ploidy correction will be performed. " + message);
            }
        }

        public Dictionary<string, ChromosomeCoverageInfo> GetCoverageByChromsome(IDirectoryLocation workingDirectory, string bamPath,
            GenomeMetadata genome)
        {
            // Seeding every contig with zero values lets callers index any contig even if the tool
            // skips it or never runs.
            var results = new Dictionary<string, ChromosomeCoverageInfo>();
            foreach (GenomeMetadata.SequenceMetadata chrom in genome.Contigs())
            {
                results[chrom.Name] = new ChromosomeCoverageInfo();
            }
            UpdateChromosomeCoverageInfoFromMantaGetChromDepth(workingDirectory, bamPath, genome, results);            
            return results;
        }

        private void UpdateChromosomeCoverageInfoFromMantaGetChromDepth(IDirectoryLocation workingDirectory, string bamPath,
            GenomeMetadata genome, Dictionary<string, ChromosomeCoverageInfo> results)
        {
            // Returning here leaves every depth at 0, which EstimatePloidyFromBam then reports as
            // no chrX/chrY coverage.
            if (!CrossPlatform.IsThisLinux())
            {
                _logger.Warn("Not estimating ploidy. Ploidy estimation uses manta's GetChromDepth tool which is only available on Linux");
                return;
            }
            ICommand command = _commandManager.GetCommandFactory("GetChromDepth", "Manta", "libexec").GetNewCommandBuilder();
            command.AddArgument("--align-file", bamPath);

            // we don't want to do depth calculations for unplaced/alt-placed contigs
            foreach (GenomeMetadata.SequenceMetadata chrom in genome.Contigs())
            {
                // Alternate-locus and unlocalized contigs are not passed as --chrom, so their
                // entries keep depth 0.
                if (chrom.Type != GenomeMetadata.SequenceType.AlternateLocus &&
                    chrom.Type != GenomeMetadata.SequenceType.UnlocalizedGap)
                {
                    command.AddArgument("--chrom", chrom.Name);
                }
            }

            // The reference path comes from the first contig, so the genome needs at least one
            // contig or First throws.
            command.AddArgument("--ref", genome.Contigs().First().FastaPath);

            IFileLocation medianCoveragePath = workingDirectory.GetFileLocation(Path.GetFileName(bamPath) + ".median");
            command.AddArgument("--output-file", medianCoveragePath);

            JobInfo job = command.ToJobInfo($"GetChromDepth-{Path.GetFileNameWithoutExtension(bamPath)}");
            var task =
                new WorkToDo<IFileLocation>(
                    WorkResourceRequest.CreateLinear(4, 8, int.MaxValue, 2), (resources, jobLauncher) =>
                        {
                            jobLauncher.LaunchJob(job);
                            return medianCoveragePath;
                        });
            // Await blocks, so the output file is read only after the job has run.
            _workDoer.DoWork(task).Await();

            using (Stream fileStream = medianCoveragePath.Open(FileMode.Open, FileAccess.Read))
            using (var reader = new StreamReader(fileStream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Each line is tab-separated, with the contig name in the first column and the
                    // median depth in the second. Any further columns are ignored.
                    string[] lineChunks = line.Split('\t');
                    string chromosome = lineChunks[0];
                    float depth = float.Parse(lineChunks[1]);
                    // Results are keyed by the genome's own contig name rather than the exact
                    // string read from the file.
                    GenomeMetadata.SequenceMetadata chrom = genome.GetSequence(chromosome);
                    if (chrom == null)
                    {
                        _logger.Error("Chromosome '{0}' from bam '{1}' not known, skipping.", lineChunks[0], bamPath);
                        continue;
                    }

                    results[chrom.Name].MedianDepth = depth;
                }
            }

            if (!_retainTempFiles)
            {
                medianCoveragePath.Delete();
            }
        }
    }
}
