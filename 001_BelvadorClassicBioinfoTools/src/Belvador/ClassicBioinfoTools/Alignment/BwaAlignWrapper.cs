/*
 * Runs the two-step BWA backtrack alignment for each sample's FASTQ entries and produces one
 * unsorted BAM per entry. MakeWork maps every sample to a list of work items. Each work item
 * launches one aln job per read file to write .sai files, waits for them, then builds a samse or
 * sampe command piped into samtools view to write the BAM. Run hands the work to the injected work
 * doer, which returns the per-sample BAM tasks. The index counter shared within a sample keeps
 * .sai and BAM names distinct across that sample's entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belvador.Framework.DataTypes;
using Belvador.Framework.WorkManagement;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.Alignment
{
    public class BwaAlignWrapper:IBwaAligner
    {
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _bwaAlign;
        private readonly ICommandFactory _bwaSampe;
        private readonly ICommandFactory _bwaSamse;
        private readonly ICommandFactory _samtoolsView;
        /// <summary>
        /// Chooses shell redirection of aln output on Linux and the -f output flag elsewhere, and
        /// also decides whether samse/sampe gets the -T option.
        /// </summary>
        private readonly bool _isThisLinux;
        /// <summary>
        /// Passed to aln as -q only when greater than zero.
        /// </summary>
        private readonly int _qualityTrimming;
        /// <summary>
        /// One switch drives both -k 1 on aln and -s on samse/sampe.
        /// </summary>
        private readonly bool _useFastAlignment;
        private readonly BwaVersionGetter _versionGetter;

        internal BwaAlignWrapper(IWorkDoer workDoer, ICommandFactory bwaAlign, ICommandFactory bwaSampe, ICommandFactory bwaSamse, ICommandFactory samtoolsView, bool isThisLinux, int qualityTrimming, bool useFastAlignment, BwaVersionGetter versionGetter)
        {
            _workDoer = workDoer;
            _bwaAlign = bwaAlign;
            _bwaSampe = bwaSampe;
            _bwaSamse = bwaSamse;
            _samtoolsView = samtoolsView;
            _isThisLinux = isThisLinux;
            _qualityTrimming = qualityTrimming;
            _useFastAlignment = useFastAlignment;
            _versionGetter = versionGetter;
        }

        public Dictionary<string, string> GetVersions()
        {
            // Reports the version under a single fixed key, so merged version maps list this
            // aligner as BWA-backtrack.
            return new Dictionary<string, string> { { "BWA-backtrack", _versionGetter.GetVersion() } };
        }

        public SampleSet<List<Task<Bam>>> Run(SampleSet<List<Fastq>> fastqs, SampleSet<IFileLocation> referenceIndices, IDirectoryLocation outputFolder)
        {
            var work = MakeWork(fastqs, referenceIndices, outputFolder);
            return _workDoer.DoWork(work);
        }

        SampleSet<List<WorkToDo<Bam>>> MakeWork(SampleSet<List<Fastq>> fastqs, SampleSet<IFileLocation> referenceIndices,
            IDirectoryLocation outputFolder)
        {
            return fastqs.SelectData((sample, fqs) =>
            {
                var bwaIndexPrefix = referenceIndices[sample];
                int index = 0; // resets for each sample
                // Each FASTQ entry becomes its own work item with the same resource request; the
                // lambda runs with the granted resources and returns the BAM location.
                return fqs.SelectWork(WorkResourceRequest.CreateLinear(2, 5, 32, 1), (fq, resources, jobLauncher) =>
                {
                    // Paired-end runs split processors between the two aln jobs, and R1 takes the
                    // extra one when the count is odd: with 5 processors numProcessPerAlign is 2,
                    // so R1 gets 3 and R2 gets 2.
                    int numProcessPerAlign = fq.IsPairedEnd ? resources.NumProcessors / 2 : resources.NumProcessors;
                    var tuples =
                        new List<ValueTuple<int, IFileLocation, int>>
                        {
                            new ValueTuple<int, IFileLocation, int>(1, fq.Read1,
                                resources.NumProcessors % 2 != 0 ? (numProcessPerAlign + 1) : numProcessPerAlign)
                        };
                    if (fq.IsPairedEnd)
                        tuples.Add(new ValueTuple<int, IFileLocation, int>(2, fq.Read2, numProcessPerAlign));

                    var saiTasks = tuples.Select(
                        tuple =>
                        {
                            var (pairEnd, fqLocation, processes) = tuple;
                            // Interlocked keeps numbers unique if several work items of one sample
                            // increment at once, and subtracting one starts numbering at 0, e.g.
                            // S1_0_R1.sai then S1_1_R2.sai when nothing interleaves; R1 is
                            // enumerated first, so it always gets the lower number.
                            var outputSai = outputFolder.GetFileLocation($"{sample.Id}_{Interlocked.Increment(ref index) - 1}_R{pairEnd}.sai");
                            var alignBinaryCommand = _bwaAlign.GetNewCommandBuilder();
                            alignBinaryCommand.AddArgument("-t", processes);
                         
                            if (_qualityTrimming > 0)
                                alignBinaryCommand.AddArgument("-q", _qualityTrimming);
                            if (_useFastAlignment)
                                alignBinaryCommand.AddArgument("-k", 1);
                            alignBinaryCommand.AddArgument(bwaIndexPrefix)
                                .AddArgument(fqLocation);
                            if (_isThisLinux)
                            {
                                // On Linux the .sai file is written by redirecting aln's standard
                                // output.
                                alignBinaryCommand.AddShellMetacharacters(">").AddArgument(outputSai);
                            }
                            else
                            {
                                alignBinaryCommand.AddArgument("-f", outputSai);
                            }
                            var commandJob = alignBinaryCommand.ToJobInfo($"bwa-aln.{outputSai.Name}");
                            // Each task resolves to its .sai path once the job finishes, so the
                            // awaited list keeps R1 before R2.
                            return jobLauncher.LaunchJobAsync(commandJob).ContinueWith(t => outputSai);
                        });
                
                    // Blocks until every aln job of this entry has finished, because samse/sampe
                    // reads all the .sai files.
                    var saiLocations = saiTasks.ToList().Await();

                    ICommand assembleSamCommand;
                    // One .sai means single-end input and selects samse; two mean paired input and
                    // select sampe.
                    if (saiLocations.Count == 1)
                    {
                        assembleSamCommand = _bwaSamse.GetNewCommandBuilder();
                    }
                    else
                    {
                        assembleSamCommand = _bwaSampe.GetNewCommandBuilder();
                    }

                    // The -r value is a read group header line with tab-separated fields, using
                    // the sample Id for both ID and SM.
                    assembleSamCommand
                        .AddArgument("-Y")
                        .AddArgument("-b")
                        .AddArgument("-t", resources.NumProcessors)
                        .AddArgument("-r", $"@RG\tID:{sample.Id}\tPL:RALNEDEX\tSM:{sample.Id}");

                    if (_useFastAlignment)
                        assembleSamCommand.AddArgument("-s");

                    if (!_isThisLinux)
                    {
                        // Memory below 10 GB gives 17, from 10 up to below 12 gives 19, and 12 or
                        // more keeps 20; for example 11 GB gives 19.
                        int uChunkWins = 20;
                        if (resources.MemoryGB < 10)
                            uChunkWins = 17;
                        else if (resources.MemoryGB < 12)
                            uChunkWins = 19;
                        assembleSamCommand.AddArgument("-T", uChunkWins);
                    }

                    // Arguments go in a fixed order: index prefix, then the .sai files, then the
                    // FASTQ files, each in R1, R2 order.
                    if (saiLocations.Count == 1)
                    {
                        assembleSamCommand
                        .AddArgument(bwaIndexPrefix)
                        .AddArgument(saiLocations[0])
                        .AddArgument(fq.Read1);
                    }
                    else
                    {
                        assembleSamCommand
                            .AddArgument(bwaIndexPrefix)
                            .AddArgument(saiLocations[0])
                            .AddArgument(saiLocations[1])
                            .AddArgument(fq.Read1)
                            .AddArgument(fq.Read2);
                    }

                    // samtools view reads SAM from standard input ("-") and writes BAM, so the
                    // aligner output is never stored as a SAM file.
                    var toBamCommand = _samtoolsView.GetNewCommandBuilder()
                        .AddArgument("-Sb")
                        .AddArgument("-@", resources.NumProcessors)
                        .AddArgument("-");
                    assembleSamCommand.PipeToCommand(toBamCommand);
                    // The BAM name replaces the _R1.sai ending of the R1 .sai, e.g. S1_0_R1.sai
                    // gives S1_0.unsorted.bam, so it shares that entry's number.
                    var outputBam = saiLocations[0].ReplaceEnd("_R1.sai", ".unsorted.bam");
                    assembleSamCommand.AddShellMetacharacters(">").AddArgument(outputBam);
                    var assembleSamJob = assembleSamCommand.ToJobInfo($"bwa-sam.{outputBam.Name}");
                    jobLauncher.LaunchJob(assembleSamJob);
                    // The returned Bam wraps the unsorted file; merging and sorting happen later
                    // in BwaAlignmentPipeline.
                    return new Bam(outputBam);
                }).ToList();
            });
        }
    }
}
