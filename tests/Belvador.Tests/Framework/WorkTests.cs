/*
 * Exercises the work-management layer against real shell tools. Each test builds commands through
 * a CommandManager and runs them with a bash job launcher, either directly or inside work
 * scheduled by a WorkDoer, then checks the files, output lines or resources granted. Every
 * instance gets its own temporary folder from a field initializer, and Dispose deletes it, so
 * xUnit's per-test construction keeps tests from sharing files. Results come back as sample-keyed
 * sets whose values are tasks, so the tests can check result order and whether a failure stays
 * with one sample.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belvador.Framework.DataTypes;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Ralnedex.Common.FileSystem;
using Xunit;

namespace Belvador.Tests
{
    public class WorkTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder under the temp path for each test instance; FullName gives the
        /// absolute path that File() and every command argument build on.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "work-" + Guid.NewGuid())).FullName;
        private readonly ICommandManager _commands = new CommandManager(new ExecutableProcessor());
        /// <summary>
        /// GrantsFollowTheRequestShape shows the first argument is the number of processors the
        /// doer can grant, so work run here can be given at most two.
        /// </summary>
        private readonly WorkDoer _workDoer = new WorkDoer(2, 4);
        private readonly IJobLauncher _launcher = new BashJobLauncher();

        public void Dispose()
        {
            // Recursive, because tests create subfolders such as tools/ as well as links and BAMs.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Resolves a name relative to the per-test folder.
        /// </summary>
        private IFileLocation File(string name) => new FileLocation(Path.Combine(_dir, name));

        /// <summary>
        /// Ids are s0, s1, … and names name0, name1, … in argument order; for example, Samples("a",
        /// "b") maps s0 to "a" and s1 to "b", which later assertions rely on.
        /// </summary>
        private static SampleSet<T> Samples<T>(params T[] values)
        {
            var set = new SampleSet<T>();
            for (int i = 0; i < values.Length; i++)
                set.Add(new SampleInfo("s" + i, "name" + i), values[i]);
            return set;
        }

        [Fact]
        public void SelectWorkRunsOneJobPerSampleInOrder()
        {
            var echo = _commands.GetCommandFactory("echo");
            // The lambda gets the sample, its value, the granted resources and a launcher. The >
            // goes through AddShellMetacharacters so the shell treats it as a redirect, and the
            // output file becomes that sample's result.
            var work = Samples("a", "b", "c").SelectWork(WorkResourceRequest.CreateExact(1, 1), (sample, text, resources, jobLauncher) =>
            {
                var output = File(sample.Id + ".txt");
                jobLauncher.LaunchJob(echo.GetNewCommandBuilder().AddArgument(text).AddShellMetacharacters(">").AddArgument(output).ToJobInfo("echo-" + sample.Id));
                return output;
            });
            // Await blocks until every sample's work has finished; the next assertion checks that
            // keys keep input order.
            var results = _workDoer.DoWork(work).Await();
            Assert.Equal(new[] { "s0", "s1", "s2" }, results.Keys.Select(s => s.Id));
            // Trim drops the newline that echo appends.
            Assert.Equal(new[] { "a", "b", "c" }, results.Values.Select(f => System.IO.File.ReadAllText(f.FullName).Trim()));
        }

        [Fact]
        public void ChainWaitsForInputJoinPairsAndFailuresStayWithTheirSample()
        {
            // A task that is not yet completed lets the test show that chained work waits for its
            // input.
            var input = new TaskCompletionSource<string>();
            var chained = _workDoer.DoWork(input.Task.ChainWork(WorkResourceRequest.CreateExact(1), (text, resources, jobLauncher) => text + "!"));
            // The pause gives chained work that ignored its input time to finish, so IsCompleted
            // still being false means it waited.
            Thread.Sleep(200);
            Assert.False(chained.IsCompleted);
            input.SetResult("go");
            Assert.Equal("go!", chained.Await());

            var ls = _commands.GetCommandFactory("ls");
            // The middle path does not exist, so only s1's ls exits nonzero.
            var paths = Samples(_dir, Path.Combine(_dir, "missing"), _dir);
            var listed = _workDoer.DoWork(paths.SelectWork(WorkResourceRequest.CreateExact(1), (sample, path, resources, jobLauncher) =>
            {
                jobLauncher.LaunchJob(ls.GetNewCommandBuilder().AddArgument(path).ToJobInfo("ls-" + sample.Id));
                return sample.Id;
            }));
            // Join pairs values by sample into tuples. Awaiting the whole set throws because s1
            // failed, and the message names the job ls-s1, while s0 and s2 still give their pairs
            // and only s1's task is faulted.
            var joined = Samples(10, 11, 12).Join(listed);
            var e = Assert.ThrowsAny<Exception>(() => joined.Await());
            Assert.Contains("ls-s1", e.Message);
            Assert.Equal((10, "s0"), joined.Values.First().Await());
            Assert.Equal((12, "s2"), joined.Values.Last().Await());
            Assert.True(listed.Values.ElementAt(1).IsFaulted);
            // The overload with a selector combines the paired values: 1+10=11 and 2+21=23.
            Assert.Equal(new[] { 11, 23 }, Samples(1, 2).Join(Samples(10, 21), (a, b) => a + b).Values);
        }

        [Fact]
        public void LaunchersPassOutputLinesAndExitCodes()
        {
            var stdout = new List<string>();
            var stderr = new List<string>();
            // The "; echo err >&2" tail is passed unquoted, so the shell runs a second command
            // that writes to stderr; each callback receives one line without its newline.
            var job = _commands.GetCommandFactory("echo").GetNewCommandBuilder().AddArgument("out")
                .AddShellMetacharacters("; echo err >&2").ToJobInfo("both");
            _launcher.LaunchJob(job, stdout.Add, stderr.Add);
            Assert.Equal(new[] { "out" }, stdout);
            Assert.Equal(new[] { "err" }, stderr);

            var failing = _commands.GetCommandFactory("ls").GetNewCommandBuilder().AddArgument(Path.Combine(_dir, "missing")).ToJobInfo("ls-missing");
            // This variant reports the exit code and captured lines instead of throwing, whereas
            // LaunchJob on the same job throws JobFailedException naming the job.
            _launcher.LaunchJobCaptureOutputIgnoreError(failing, out var outLines, out var errLines, out int exitCode);
            Assert.NotEqual(0, exitCode);
            Assert.Empty(outLines);
            Assert.Contains(errLines, line => line.Contains("missing"));
            var e = Assert.Throws<JobFailedException>(() => _launcher.LaunchJob(failing));
            Assert.Contains("ls-missing", e.Message);
        }

        [Fact]
        public void ArgumentsAreQuotedAsSingleTokens()
        {
            var output = File("out.txt");
            // printf repeats its "%s," format for each argument, so the file shows how arguments
            // were split. Spaces, tabs and quotes stay inside one token; a name with a value gives
            // two tokens unless the name ends in = (giving -name=x); an empty value adds no token
            // but keeps its name; a bare > still redirects into the output file.
            var job = _commands.GetCommandFactory("printf", new[] { "%s," }).GetNewCommandBuilder()
                .AddArgument("a b").AddArgument("-r", "c\td").AddArgument("it's").AddArgument("-b", "").AddArgument("-name=", "x")
                .AddArgument(">").AddArgument(output).ToJobInfo("printf");
            _launcher.LaunchJob(job);
            Assert.Equal("a b,-r,c\td,it's,-b,-name=x,", System.IO.File.ReadAllText(output.FullName));
            // An unknown tool fails when the factory is requested, before any job is built.
            Assert.Throws<FileNotFoundException>(() => _commands.GetCommandFactory("no-such-tool-here"));
        }

        [Fact]
        public void ExecutablesComeFromFoldersFirstThenPath()
        {
            // One stub sits in a nested libexec folder and one shadows ls at the tools root; each
            // echoes its own name with -stub, followed by its arguments.
            foreach (var (folder, name) in new[] { ("Manta/libexec", "GetChromDepth"), ("", "ls") })
            {
                var script = Path.Combine(_dir, "tools", folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(script));
                System.IO.File.WriteAllText(script, "#!/bin/bash\necho " + name + "-stub \"$@\"\n");
                // Without the user execute bit the launcher could not run the stub script.
                System.IO.File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // This manager is given the tools folder, which the test shows is searched before
            // PATH.
            var commands = new CommandManager(new ExecutableProcessor(Path.Combine(_dir, "tools")));
            var lines = new List<string>();
            // GetChromDepth is found under the extra folder names passed after it; "ls -l"
            // resolves ls to the stub and keeps -l as a preset argument before x; echo has no stub
            // and comes from PATH.
            foreach (var factory in new[] { commands.GetCommandFactory("GetChromDepth", "Manta", "libexec"), commands.GetCommandFactory("ls -l"), commands.GetCommandFactory("echo") })
                _launcher.LaunchJob(factory.GetNewCommandBuilder().AddArgument("x").ToJobInfo("tool"), lines.Add, line => { });
            Assert.Equal(new[] { "GetChromDepth-stub x", "ls-stub -l x", "x" }, lines);
        }

        [Fact]
        public void GrantsFollowTheRequestShape()
        {
            // Three processors and 100 of memory; each request below is granted according to its
            // shape.
            var doer = new WorkDoer(3, 100);
            // A rectangular request whose maxima exceed the pool gets every free processor, 3.
            Assert.Equal(3, doer.DoWork(WorkResourceRequest.CreateRectangular(1, 1.0, Int32.MaxValue, double.MaxValue), r => r.NumProcessors).Await());
            // A linear request scales memory with processors: 3 × 4.5 = 13.5.
            var linear = doer.DoWork(WorkResourceRequest.CreateLinear(1, 4.5, int.MaxValue, 4.5), r => r).Await();
            Assert.Equal((3, 13.5), (linear.NumProcessors, linear.MemoryGB));
            // An exact request gets exactly what it asks for, even when more is free.
            Assert.Equal(2, doer.DoWork(WorkResourceRequest.CreateExact(2, 1), r => r.NumProcessors).Await());
            // Work asked for right after an awaited work finds that work's processors given back.
            var four = new WorkDoer(4, 100);
            // Running 2000 rounds makes an occasionally late release likely to show up as a grant
            // of fewer than 4.
            for (int i = 0; i < 2000; i++)
            {
                four.DoWork(WorkResourceRequest.CreateExact(3, 1), r => r.NumProcessors).Await();
                Assert.Equal(4, four.DoWork(WorkResourceRequest.CreateLinear(1, 1, 4, 1), r => r.NumProcessors).Await());
            }
        }

        /// <summary>
        /// Writes a SAM header with three 1000-base contigs plus the given records, converts it
        /// with samtools view -b, and wraps the result as a Bam.
        /// </summary>
        private Bam MakeBam(string name, string records)
        {
            var sam = File(name + ".sam");
            System.IO.File.WriteAllText(sam.FullName, "@SQ\tSN:chr1\tLN:1000\n@SQ\tSN:chr2\tLN:1000\n@SQ\tSN:chr3\tLN:1000\n" + records);
            var bam = File(name + ".bam");
            _launcher.LaunchJob(_commands.GetCommandFactory("samtools view").GetNewCommandBuilder().AddArgument("-b").AddArgument("-o", bam).AddArgument(sam).ToJobInfo("sam-to-bam"));
            return new Bam(bam);
        }

        [Fact]
        public void BamIsPairedEndAndReaderJumps()
        {
            // Flags 99 and 147 form a proper pair; in the single BAM, flag 0 has no paired bit and
            // 1024 marks a duplicate.
            var paired = MakeBam("paired", "r1\t99\tchr1\t5\t60\t4M\t=\t20\t19\tACGT\tIIII\nr1\t147\tchr1\t20\t60\t4M\t=\t5\t-19\tACGT\tIIII\n");
            var single = MakeBam("single", "r1\t0\tchr1\t5\t60\t4M\t*\t0\t0\tACGT\tIIII\nr2\t1024\tchr2\t7\t30\t2S2M1D3M\t*\t0\t0\tACGTACG\tIIIIIII\n");
            Assert.True(paired.IsPairedEnd);
            Assert.False(single.IsPairedEnd);

            using (var reader = new Belvador.SequencingFiles.BamReader(single.BamFile.FullName))
            {
                Assert.Equal(-1, reader.GetReferenceIndex("chrX"));
                // chr3 has no reads, so Jump returns false; an unknown name gives index -1.
                Assert.False(reader.Jump(reader.GetReferenceIndex("chr3"), 0));
                Assert.True(reader.Jump(reader.GetReferenceIndex("chr2"), 0));
                var alignment = new Belvador.SequencingFiles.BamAlignment();
                Assert.True(reader.GetNextAlignment(ref alignment, false));
                // SAM positions are 1-based and Position is 0-based, so 7 becomes 6; RefID 1 is
                // chr2, the second @SQ line.
                Assert.Equal((1, 6, 30u), (alignment.RefID, alignment.Position, alignment.MapQuality));
                Assert.Equal("2S2M1D3M", string.Concat(alignment.CigarData));
                // Flag 1024 sets the duplicate bit while the read stays mapped and primary.
                Assert.True(alignment.IsMainAlignment() && alignment.IsMapped() && alignment.IsDuplicate() && !alignment.IsPaired());
                Assert.False(reader.GetNextAlignment(ref alignment, false));
            }
        }

        [Fact]
        public void MovesLeaveLinks()
        {
            var bam = File("a.bam");
            System.IO.File.WriteAllText(bam.FullName, "bam");
            System.IO.File.WriteAllText(bam.FullName + ".bai", "bai");
            // Move takes a destination per sample and carries the .bai along with the BAM; both
            // old paths are left as symlinks.
            var moved = Samples(new Bam(bam)).Move(sample => File(sample.Id + ".moved.bam"));
            var movedBam = moved.Values.Single();
            Assert.Equal("bam", System.IO.File.ReadAllText(Path.Combine(_dir, "s0.moved.bam")));
            Assert.Equal("bai", System.IO.File.ReadAllText(movedBam.Index.FullName));
            Assert.NotNull(new FileInfo(bam.FullName).LinkTarget);
            Assert.NotNull(new FileInfo(bam.FullName + ".bai").LinkTarget);

            var txt = File("b.txt");
            System.IO.File.WriteAllText(txt.FullName, "b");
            // MoveAndLink moves each file to the location held for the same sample and leaves a
            // link at the source pointing there.
            var result = Samples(txt).MoveAndLink(Samples(File("c.txt")));
            Assert.Equal("b", System.IO.File.ReadAllText(result.Values.Single().FullName));
            Assert.Equal(Path.Combine(_dir, "c.txt"), new FileInfo(txt.FullName).LinkTarget);
        }
    }
}
