/*
 * Computes per-sample read depth from BAM files with bedtools genomecov and publishes it as a
 * bgzip-compressed, tabix-indexed bedGraph, plus an optional bigWig. Run makes one subdirectory
 * per sample, then runs four checkpointed stages in a fixed order: coverage, bigWig, bgzip, tabix.
 * Each stage takes the sample set returned by an earlier stage. BigWig must come before bgzip,
 * because bgzip compresses coverage.bedGraph in place and the plain file is then gone. The
 * per-sample results are joined into CoverageOutput, which can later be moved so that links stay
 * at the old paths.
 */
using System;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.Checkpointing;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.Settings;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Belvador.ClassicBioinfoTools.Tabix;
using System.Collections.Generic;
using System.IO;

namespace Belvador.ClassicBioinfoTools.BedTools
{
    public static class CoveragePipelineExtensions
    {
        /// <summary>
        /// To get the default step name, just use Coverage.
        /// </summary>
        public static string GetStepName(this ICoveragePipeline pipeline)
        {
            return "Coverage";
        }
    }

    public class CoverageInput
    {
        public Bam Bam;

        /// <summary>
        /// If not null, a bigwig file will be generated (provided GenomeInfo is also not null). This file contains a list of chromosomes to consider. All other chromosomes
        /// (e.g. ones that might come from spiked in contamination) will be dropped.
        /// </summary>
        public IFileLocation ChromList;

        /// <summary>
        /// If not null, a bigwig file will be generated (provided ChromList is also not null).
        /// </summary>
        public Dictionary<string, int> GenomeInfo;

        /// <summary>
        /// Gives genome sizes but no chromosome filter; RunBigWig checks only GenomeInfo, so this
        /// sample gets a bigWig, and its bedGraph is not passed through grep.
        /// </summary>
        public static CoverageInput Create(Bam bam, Dictionary<string, int> genomeInfo)
        {
            return new CoverageInput { Bam = bam, ChromList = null, GenomeInfo = genomeInfo };
        }

        /// <summary>
        /// Gives a chromosome filter but no genome sizes, so the bedGraph is filtered through grep
        /// and RunBigWig skips this sample.
        /// </summary>
        public static CoverageInput Create(Bam bam, IFileLocation chromList)
        {
            return new CoverageInput { Bam = bam, ChromList = chromList, GenomeInfo = null };
        }
    }

    /// <summary>
    /// Holds the compressed bedGraph, its tabix index and the bigWig, which is null when the input
    /// had no GenomeInfo or conversion failed.
    /// </summary>
    public class CoverageOutput : IMoveableResult<CoverageOutput>
    {
        public readonly IFileLocation BedGraphFile;
        public readonly IFileLocation TabixFile;
        public readonly IFileLocation BigWigFile;

        public CoverageOutput(IFileLocation bedGraphFile, IFileLocation tabixFile, IFileLocation bigWigFile)
        {
            BedGraphFile = bedGraphFile;
            TabixFile = tabixFile;
            BigWigFile = bigWigFile;
        }

        /// <summary>
        /// Keeps each file's name but places it in targetDir, so coverage.bedGraph.gz goes to
        /// targetDir/coverage.bedGraph.gz; a null bigWig stays null.
        /// </summary>
        public CoverageOutput EasyMove(IDirectoryLocation targetDir)
        {
            return Move(new CoverageOutput(
                targetDir.GetFileLocation(BedGraphFile.Name),
                targetDir.GetFileLocation(TabixFile.Name),
                BigWigFile == null ? null : targetDir.GetFileLocation(BigWigFile.Name)));
        }

        /// <summary>
        /// Moves each file to the matching path in destination and returns an output that points at
        /// the new paths; destination must supply a BigWigFile whenever this output has one.
        /// </summary>
        public CoverageOutput Move(CoverageOutput destination)
        {
            return new CoverageOutput(
                BedGraphFile.MoveAndLink(destination.BedGraphFile),
                TabixFile.MoveAndLink(destination.TabixFile),
                BigWigFile == null ? null : BigWigFile.MoveAndLink(destination.BigWigFile)
                );
        }
    }

    public class CoveragePipeline : ICoveragePipeline
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly ICheckpointRunner _checkpointer;

        private readonly ITabixWrapper _tabix;
        /// <summary>
        /// One factory per external tool, each used to build that tool's command lines.
        /// </summary>
        private readonly ICommandFactory _execBgZip;
        private readonly ICommandFactory _execBedtools;
        private readonly ICommandFactory _execBedGraphToBigWig;

        /// <summary>
        /// Forwards to the main constructor, using the work manager's WorkDoer.
        /// </summary>
        [Obsolete("Pass in WorkDoer")]
        public CoveragePipeline(ILogger logger, IWorkManager workManager, ICheckpointRunner checkpointer, ITabixWrapper tabix, ICommandFactory execBgZip, ICommandFactory execBedtools, ICommandFactory execBed2BigWig)
          : this(logger, workManager.WorkDoer, checkpointer, tabix, execBgZip, execBedtools, execBed2BigWig)
        {}

        public CoveragePipeline(ILogger logger, IWorkDoer workDoer, ICheckpointRunner checkpointer, ITabixWrapper tabix, ICommandFactory execBgZip, ICommandFactory execBedtools, ICommandFactory execBed2BigWig)
        {
            _logger = logger;
            _workDoer = workDoer;
            _checkpointer = checkpointer;
            _tabix = tabix;
            _execBgZip = execBgZip;
            _execBedtools = execBedtools;
            _execBedGraphToBigWig = execBed2BigWig;
        }

        private WorkToDo<IFileLocation> GetCoverageWork(SampleInfo sample, CoverageInput input, IFileLocation file)
        {
            var command = _execBedtools.GetNewCommandBuilder();
            command.AddArgument("genomecov");
            command.AddArgument("-bg"); // create a bedgraph file where the 4th column has the depth
            command.AddArgument("-trackline");
            command.AddArgument("-trackopts");
            command.AddArgument("name=", sample.Id);
            command.AddArgument("-split"); // important for crossing intron/gap/N boundaries
            command.AddArgument("-ibam", input.Bam.BamFile);
            if (input.ChromList != null)
            {
                // When a chromosome list is given, bedtools output is piped through grep -w -f. Only
                // lines that contain one of the list's names as a whole word are kept, and the
                // trackline is dropped unless it matches.
                command.AddShellMetacharacters("|")
                    .AddArgument("grep")
                    .AddArgument("-w")
                    .AddArgument("-f")
                    .AddArgument(input.ChromList);
                _logger.Info("Only reporting coverage on chromosomes in: " + input.ChromList);
            }
            else
            {
                _logger.Info("No chromosome list to filter contigs from bedgraph coverage file");
            }
            // The redirect comes after the optional grep, so the file holds only the filtered
            // output.
            command.AddShellMetacharacters(">");
            command.AddArgument(file);

            var job = command.ToJobInfo("coverageBed_" + sample.Id);
            // Each sample asks for CreateExact(1, 4) as its exact resource request.
            return new WorkToDo<IFileLocation>(
                WorkResourceRequest.CreateExact(1, 4),
                (resources, jobLauncher) =>
                {
                    jobLauncher.LaunchJob(job);
                    return file;
                });
        }

        /// <summary>
        /// Runs BedTools coverage on the input genome sets.
        /// </summary>
        /// <param name="inputs">The input bam and optional configurations for BigWig generation.</param>
        /// <returns>Paths to the bedGraph outputs in the shape.</returns>
        private SampleSet<IFileLocation> RunCoverage(SampleSet<CoverageInput> inputs, SampleSet<IDirectoryLocation> sampleOutput, IDirectoryLocation outputFolder)
        {
            // Paths are fixed before any work runs, as
            // <outputFolder>/<sampleId>/coverage.bedGraph, and this same set is returned.
            var coverageFiles = inputs.SelectSamples(sample => sampleOutput[sample].GetFileLocation("coverage.bedGraph"));
            var coverageWork = new SampleSet<WorkToDo<IFileLocation>>();
            foreach (var sampleAndInput in inputs)
            {
                WorkToDo<IFileLocation> task = GetCoverageWork(sampleAndInput.Key, sampleAndInput.Value, coverageFiles[sampleAndInput.Key]);
                coverageWork.Add(sampleAndInput.Key, task);
            }
            // Blocks until every sample's job has finished; the work results are not used because
            // they equal the precomputed paths.
            _workDoer.DoWork(coverageWork).Await();
            return coverageFiles;
        }

        /// <summary>
        /// First maps each sample to its coverage.bw path, or to null when it has no GenomeInfo,
        /// then runs bedGraphToBigWig on each sample that has a path. It reads the plain bedGraph
        /// files, so it must finish before RunBgzip.
        /// </summary>
        private SampleSet<IFileLocation> RunBigWig(SampleSet<CoverageInput> inputs, SampleSet<IDirectoryLocation> sampleOutput, SampleSet<IFileLocation> coverageFiles)
        {
            var bigwigWork = inputs
                .SelectData(
                    (sample, sampleInput) => { return sampleInput.GenomeInfo == null ? null : sampleOutput[sample].GetFileLocation("coverage.bw"); })
                .SelectWork(
                    WorkResourceRequest.CreateExact(1, 4), (sample, bigWig, resources, jobLauncher) =>
                    {
                        // Null samples launch nothing and keep a null result, which ends up as
                        // CoverageOutput.BigWigFile.
                        if (bigWig == null) return null; // no bigwigs for this sample
                        // The tool reads this tab-separated sizes file from the sample's own
                        // directory, next to the bedGraph.
                        var genomeTempFile = sampleOutput[sample].GetFileLocation("GenomeInfo.txt");
                        WriteGenomeInfo(inputs[sample].GenomeInfo, genomeTempFile.OpenWrite());
                        var command = _execBedGraphToBigWig.GetNewCommandBuilder();
                        // Argument order is bedGraph, sizes file, output.
                        command.AddArgument(coverageFiles[sample]);
                        command.AddArgument(genomeTempFile);
                        command.AddArgument(bigWig);

                        var job = command.ToJobInfo("bedGraphToBigWith_" + sample.Id);
                        // A failed launch is logged and turned into a null result, so the other
                        // samples and the later stages still run.
                        try
                        {
                            jobLauncher.LaunchJob(job);
                            return bigWig;
                        }
                        catch
                        {
                            _logger.Error($"BigWig generation failed for sample ID {sample.Id}. Workflow will continue without them.");
                            return null;
                        }
                    });
            return _workDoer.DoWork(bigwigWork).Await();
        }

        /// <summary>
        /// Compresses each bedGraph in place with "bgzip -f", which also overwrites an existing
        /// .gz. The returned path adds ".gz" to the name, so coverage.bedGraph becomes
        /// coverage.bedGraph.gz.
        /// </summary>
        private SampleSet<IFileLocation> RunBgzip (SampleSet<IFileLocation> coverageFiles)
        {
            var gZipWork = coverageFiles.SelectWork(
                    WorkResourceRequest.CreateExact(1, 4),
                    (sample, coverageFile, resources, jobLauncher) =>
                    {
                        var command = _execBgZip.GetNewCommandBuilder();
                        command.AddArgument("-f", coverageFile);
                        var job = command.ToJobInfo("coverage_bgzip_" + sample.Id);
                        jobLauncher.LaunchJob(job);
                        return coverageFile.AppendName(".gz");
                    });

            return _workDoer.DoWork(gZipWork).Await();
        }

        /// <summary>
        /// Runs the BedTools coverage pipeline on the input genomes, producing outputs in <paramref name="outputFolder"/>.
        /// </summary>
        public SampleSet<CoverageOutput> Run(SampleSet<CoverageInput> inputs, IDirectoryLocation outputFolder)
        {
            // Creates <outputFolder>/<sampleId> for every sample; all later stages write inside
            // these folders.
            var sampleOutput = inputs.SelectSamples(sample => outputFolder.CreateSubdirectory(sample.Id));

            // The stages must stay in this order: BigWig needs the uncompressed bedGraph, and
            // Bgzip then replaces it.
            var coverageFiles = _checkpointer.RunCheckpoint("Coverage", () => RunCoverage(inputs, sampleOutput, outputFolder));
            var bigWigFiles = _checkpointer.RunCheckpoint("BigWig", () => RunBigWig(inputs, sampleOutput, coverageFiles));
            var gZippedFiles = _checkpointer.RunCheckpoint("Bgzip", () => RunBgzip(coverageFiles));
            var tabixFile = _checkpointer.RunCheckpoint("TabixIndex", () => _tabix.BuildTabixIndex(gZippedFiles, TabixFileType.Bed));
            // Combines the three sample sets by sample; the lambda's argument order matches the
            // constructor (bedGraph, index, bigWig).
            return gZippedFiles.Join(tabixFile, bigWigFiles, (f, t, b) => new CoverageOutput(f, t, b));
        }

        /// <summary>
        /// Writes one "name&lt;TAB&gt;length" line per dictionary entry in enumeration order, so
        /// {"chr1": 1000} gives "chr1\t1000". Disposing the writer closes the given stream.
        /// </summary>
        private void WriteGenomeInfo(Dictionary<string, int> genomeInfo, Stream fileStream)
        {

            using (var sw = new StreamWriter(fileStream))
            {
                foreach (var kv in genomeInfo)
                {
                    sw.WriteLine("{0}\t{1}", kv.Key, kv.Value);
                }
            }
        }
    }
}
