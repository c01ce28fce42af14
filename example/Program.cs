/*
 * Builds one command manager, work doer, text logger and checkpoint runner and hands them to the
 * BWA and samtools factories, then runs those steps in a fixed order. Indexing the reference comes
 * first because its returned prefix is the alignment pipeline's input. Indexing the BAMs comes
 * last because it reads the sorted BAMs the pipeline returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belvador.ClassicBioinfoTools.Alignment;
using Belvador.ClassicBioinfoTools.SamTools;
using Belvador.Framework.Checkpointing;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.Settings;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Ralnedex.Common.FileSystem;

namespace Belvador.Example
{
    /// <summary>
    /// Aligns one sample's reads with BWA: usage `Example ref.fa reads_1.fq [reads_2.fq]`.
    /// Builds the BWA index, runs the BWA alignment pipeline (bwa mem, samtools cat and sort),
    /// indexes the sorted BAM and prints it with the tool versions.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any other argument count prints usage and exits with code 1 before any folder or
            // process work.
            if (args.Length < 2 || args.Length > 3)
            {
                Console.Error.WriteLine("usage: Example ref.fa reads_1.fq [reads_2.fq]");
                return 1;
            }
            // The stand-ins in stubs/ come first, then the PATH.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent;
            // This single CommandManager is reused by every factory below, so each tool is looked
            // up through the same executable folder.
            var commands = new CommandManager(new ExecutableProcessor(Path.Combine(root.FullName, "stubs")));
            var workDoer = new WorkDoer();
            ILogger logger = new TextWriterLogger();
            var checkpointer = new CheckpointRunner(logger);
            var settings = new ProgrammaticSettingsBuilder().ToSettings(); // the defaults: bwa mem
            // Directory.CreateDirectory returns an existing folder unchanged, so repeated runs
            // write into the same place.
            var output = new DirectoryLocation(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belvador-example")).FullName);

            var fasta = new FileLocation(Path.GetFullPath(args[0]));
            var indexPrefix = BwaFactory.GetBwaIndexWrapper(settings, workDoer, commands).Run(fasta, output.GetFileLocation("ref"));

            // A null second file makes the Fastq single-ended; three arguments make it paired.
            var read2 = args.Length == 3 ? new FileLocation(Path.GetFullPath(args[2])) : null;
            var fastqs = new SampleSet<List<Fastq>>();
            fastqs.Add(new SampleInfo("example", "example"), new List<Fastq> { new Fastq(new FileLocation(Path.GetFullPath(args[1])), read2) });
            var pipeline = BwaFactory.GetBwaAlignmentPipeline(logger, checkpointer, workDoer, commands, settings, sortBams: true);
            // Await blocks until every sample is done; sortBams: true matters because samtools
            // index needs coordinate-sorted BAMs.
            var sortedBams = pipeline.Run(fastqs, indexPrefix, output).Await();

            var indexer = new SamtoolsFactory(logger, workDoer, commands).GetSamtoolsIndexer();
            foreach (var sample in indexer.GenerateIndex(sortedBams))
                Console.WriteLine($"{sample.Key.Id}: {sample.Value.BamFile.FullName} (index {sample.Value.Index.Name})");
            foreach (var version in pipeline.GetVersions().Concat(indexer.GetVersions()))
                Console.WriteLine($"{version.Key} {version.Value}");
            return 0;
        }
    }
}
