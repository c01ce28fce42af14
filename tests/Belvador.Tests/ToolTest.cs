using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Belvador.Framework.Checkpointing;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    /// <summary>
    /// Base of the tests that run the outside tools: a temp folder, and the classes joined as a
    /// program joins them (stubs/ first, then PATH), with the log kept in Log.
    /// </summary>
    public abstract class ToolTest : IDisposable
    {
        public static readonly string StubsFolder = FindStubsFolder();
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belvador-" + Guid.NewGuid())).FullName;
        protected readonly StringWriter Log = new StringWriter();
        protected readonly ILogger Logger;
        protected readonly IWorkDoer WorkDoer = new WorkDoer(2, 8);
        protected readonly ICommandManager Commands = new CommandManager(new ExecutableProcessor(StubsFolder));
        protected readonly ICheckpointRunner Checkpointer;

        protected ToolTest()
        {
            Logger = new TextWriterLogger(TextWriter.Synchronized(Log));
            Checkpointer = new CheckpointRunner(Logger);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        private static string FindStubsFolder()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        protected IFileLocation File(string name) => new FileLocation(Path.Combine(Dir, name));

        protected IDirectoryLocation Folder(string name) => new DirectoryLocation(Directory.CreateDirectory(Path.Combine(Dir, name)).FullName);

        protected static SampleSet<T> Samples<T>(params T[] values)
        {
            var set = new SampleSet<T>();
            for (int i = 0; i < values.Length; i++)
                set.Add(new SampleInfo("s" + (i + 1), "sample" + (i + 1)), values[i]);
            return set;
        }

        /// <summary>
        /// Runs a bash command in the temp folder; fails the test on a non-zero exit. Returns stdout.
        /// </summary>
        protected string Sh(string command)
        {
            var start = new ProcessStartInfo("/bin/bash", new[] { "-c", "set -o pipefail; " + command })
            {
                WorkingDirectory = Dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, $"{command} failed: {stderr.Result}");
                return stdout;
            }
        }

        /// <summary>
        /// Writes a FASTA of random contigs (fixed seed) with its .fai; returns the sequences.
        /// </summary>
        protected Dictionary<string, string> WriteFasta(string name, params (string Name, int Length)[] contigs)
        {
            var random = new Random(contigs.Length * 7919 + contigs.Sum(c => c.Length));
            var sequences = contigs.ToDictionary(c => c.Name, c => new string(Enumerable.Range(0, c.Length).Select(_ => "ACGT"[random.Next(4)]).ToArray()));
            System.IO.File.WriteAllText(Path.Combine(Dir, name), string.Concat(sequences.Select(s => $">{s.Key}\n{s.Value}\n")));
            Sh($"samtools faidx {name}");
            return sequences;
        }

        /// <summary>
        /// Makes a coordinate-sorted, indexed BAM from SAM records over the given contigs.
        /// </summary>
        protected Bam WriteBam(string name, IEnumerable<(string Name, int Length)> contigs, IEnumerable<string> records)
        {
            var sam = new StringBuilder();
            foreach (var contig in contigs) sam.Append($"@SQ\tSN:{contig.Name}\tLN:{contig.Length}\n");
            foreach (var record in records) sam.Append(record).Append('\n');
            System.IO.File.WriteAllText(Path.Combine(Dir, name + ".sam"), sam.ToString());
            Sh($"samtools sort -o {name}.bam {name}.sam && samtools index {name}.bam");
            return new Bam(File(name + ".bam"));
        }

        /// <summary>
        /// A paired SAM record pair of 50-base reads of the sequence: read 1 forward at pos (1-based), read 2 reverse at mate.
        /// </summary>
        protected static IEnumerable<string> ReadPair(string id, string chrom, string sequence, int pos, int mate)
        {
            string read1 = sequence.Substring(pos - 1, 50), read2 = sequence.Substring(mate - 1, 50), quality = new string('I', 50);
            int insert = mate + 50 - pos;
            yield return $"{id}\t99\t{chrom}\t{pos}\t60\t50M\t=\t{mate}\t{insert}\t{read1}\t{quality}";
            yield return $"{id}\t147\t{chrom}\t{mate}\t60\t50M\t=\t{pos}\t{-insert}\t{read2}\t{quality}";
        }
    }
}
