/*
 * Runs the tabix executable as jobs through an IWorkDoer, one work item per sample, to build
 * indexes or to replace VCF headers. The logger, work doer and tabix command factory are injected
 * once and shared by all methods. Every work item asks for WorkResourceRequest.CreateExact(1, 4).
 * Both reheader methods follow the same order. They first delete any existing output, then write
 * each sample's new header to a text file and build a "tabix -r header input > output" job. They
 * run all jobs and wait, and only then delete the header files and return the output locations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Belvador.SequencingFiles;
using Belvador.SequencingFiles.Vcf;

namespace Belvador.ClassicBioinfoTools.Tabix
{
    public class TabixWrapper : ITabixWrapper
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _tabixCommandFactory;
        /// <summary>
        /// The constructor is internal, so in this code instances come from TabixWrapperFactory.
        /// </summary>
        internal TabixWrapper(ILogger logger, IWorkDoer workDoer, ICommandFactory tabixCommandFactory)
        {
            _logger = logger;
            _workDoer = workDoer;
            _tabixCommandFactory = tabixCommandFactory;
        }

        public SampleSet<IFileLocation> BuildTabixIndex(SampleSet<IFileLocation> filesNeedingIndex, TabixFileType fileType)
        {
            // SelectWork maps each sample to a work item, and the resulting set maps each sample
            // to the location its lambda returns.
            var workToDos =
                filesNeedingIndex.SelectWork(WorkResourceRequest.CreateExact(1, 4), (sample, file, resources, jobLauncher) =>
                {
                    // A missing input is only logged and yields null, while both reheader methods
                    // throw FileNotFoundException instead.
                    if (!file.Exists)
                    {
                        _logger.Warn($"Cannot build tabix index for missing file. Skipping: {file}");
                        return null;
                    }
                    var cmd = _tabixCommandFactory.GetNewCommandBuilder();
                    cmd.AddArgument("-p", GetTabixPresetString(fileType));
                    // tabix -f forces an existing index file to be overwritten.
                    cmd.AddArgument("-f", file);
                    var job = cmd.ToJobInfo($"tabix-index-{sample.Id}-{file.Name}");
                    jobLauncher.LaunchJob(job);
                    // The index path is the input path with ".tbi" appended, e.g. a.vcf.gz gives
                    // a.vcf.gz.tbi.
                    return file.AppendName(".tbi");
                });
            // Await blocks until every sample's work has finished.
            return _workDoer.DoWork(workToDos).Await();
        }

        [Obsolete("Use ReheaderVcfs and pass in outputDirectory")]
        public SampleSet<IFileLocation> ReheaderVcf(SampleSet<IFileLocation> filesNeedingReheader,
            SampleSet<IEnumerable<string>> newHeaderLines)
        {
            var reheaderToTempFile = new SampleSet<IFileLocation>();
            // For example, /data/s1.vcf.gz maps to /data/s1.reheadered.vcf.gz in the same folder.
            var outputFilesByInputFile = filesNeedingReheader.SelectData(file => file.ReplaceEnd(".vcf.gz", ".reheadered.vcf.gz"));
            //remove existing output files, since tabix -r doesn't overwrite existing files.
            foreach (var inOutPair in outputFilesByInputFile)
            {
                if (inOutPair.Value.Exists) inOutPair.Value.Delete();
            }
            var workToDos = new SampleSet<WorkToDo<bool>>(); //tabix -r doesn't support multithreading
            foreach (var sampleAndFile in filesNeedingReheader.Keys)
            {
                var vcfFile = filesNeedingReheader[sampleAndFile];
                // A missing input throws before any job has run.
                if (!vcfFile.Exists)
                {
                    throw new FileNotFoundException("Error reheadering vcf file: File not found", vcfFile.FullName);
                }
                // newHeaderLines must hold an entry for every sample in filesNeedingReheader.
                var lines = newHeaderLines[sampleAndFile];
                // The header file sits next to the input, e.g. s1.vcf.gz.header.txt.
                var tmpHeaderFileLocation = vcfFile.AppendName(".header.txt");
                reheaderToTempFile.Add(sampleAndFile, tmpHeaderFileLocation);
                // FileMode.Create truncates a header file left from an earlier run, and each line
                // is written with its own newline.
                using (var writer = new StreamWriter(tmpHeaderFileLocation.Open(FileMode.Create)))
                {
                    foreach (var line in lines)
                    {
                        writer.WriteLine(line);
                    }
                }
                var cmd = _tabixCommandFactory.GetNewCommandBuilder();
                cmd.AddArgument("-r", tmpHeaderFileLocation);
                cmd.AddArgument(vcfFile);
                // tabix -r writes the new file to standard output, which the redirection sends to
                // the output path.
                cmd.AddArgument(">");
                cmd.AddArgument(outputFilesByInputFile[sampleAndFile]);
                var job = cmd.ToJobInfo($"tabix-reheader-{sampleAndFile.Id}-{vcfFile.Name}");
                // The command is fully built before the work item exists. The lambda only launches
                // it and reports true.
                var workToDo = new WorkToDo<bool>(WorkResourceRequest.CreateExact(1, 4), (resources, jobLauncher) =>
                {
                    jobLauncher.LaunchJob(job);
                    return true;
                });
                workToDos.Add(sampleAndFile, workToDo);
            }
            // The timing covers only running the jobs, not the writing of the header files.
            var benchmark = new Benchmark();
            _workDoer.DoWork(workToDos).Await();
            _logger.Info($"Total time to reheader {filesNeedingReheader.Count} files: {benchmark.GetElapsedTime()}");
            // The header files are deleted only after every job has finished, since the jobs read
            // them.
            foreach (var tempFile in reheaderToTempFile.Values)
            {
                tempFile.Delete();
            }
            // No index is built for the outputs.
            return outputFilesByInputFile;
        }

        public SampleSet<Vcf> ReheaderVcfs(SampleSet<Vcf> filesNeedingReheader,
            SampleSet<IEnumerable<string>> newHeaderLines, IDirectoryLocation outputFolder)
        {
            // Example of output naming: inputs a/x.vcf.gz for sample S1 and b/x.vcf.gz for S2
            // share a name, so they become outputFolder/S1.x.vcf.gz and outputFolder/S2.x.vcf.gz.
            // A lone y.vcf.gz stays outputFolder/y.vcf.gz.
            var reheaderToTempFile = new SampleSet<IFileLocation>();
            // Output keeps the input file name inside outputFolder, prefixed with the sample id when
            // another input has the same name, so outputFolder must not be the input's own folder or
            // the input would be deleted as an existing output.
            var outputFilesByInputFile = filesNeedingReheader.SelectData((sample, file) => outputFolder.GetFileLocation(
                filesNeedingReheader.Values.Count(other => other.VcfFile.Name == file.VcfFile.Name) > 1 ? $"{sample.Id}.{file.VcfFile.Name}" : file.VcfFile.Name));
            var workToDos = new SampleSet<WorkToDo<bool>>(); //tabix -r doesn't support multithreading
            foreach (var sampleAndFile in filesNeedingReheader.Keys)
            {
                //remove existing output files, since tabix -r doesn't overwrite existing files.
                if (outputFilesByInputFile[sampleAndFile].Exists) outputFilesByInputFile[sampleAndFile].Delete();
                // Any existing output is deleted before the input's existence is checked.
                var vcfFile = filesNeedingReheader[sampleAndFile].VcfFile;
                if (!vcfFile.Exists)
                {
                    throw new FileNotFoundException("Error reheadering vcf file: File not found", vcfFile.FullName);
                }
                var lines = newHeaderLines[sampleAndFile];
                // Here the header file is placed beside the output, e.g.
                // outputFolder/y.vcf.gz.header.txt, not beside the input.
                var tmpHeaderFileLocation = outputFilesByInputFile[sampleAndFile].AppendName(".header.txt");
                reheaderToTempFile.Add(sampleAndFile, tmpHeaderFileLocation);
                using (var writer = new StreamWriter(tmpHeaderFileLocation.Open(FileMode.Create)))
                {
                    foreach (var line in lines)
                    {
                        writer.WriteLine(line);
                    }
                }
                var cmd = _tabixCommandFactory.GetNewCommandBuilder();
                cmd.AddArgument("-r", tmpHeaderFileLocation);
                cmd.AddArgument(vcfFile);
                cmd.AddArgument(">");
                cmd.AddArgument(outputFilesByInputFile[sampleAndFile]);
                var job = cmd.ToJobInfo($"tabix-reheader-{sampleAndFile.Id}-{vcfFile.Name}");
                var workToDo = new WorkToDo<bool>(WorkResourceRequest.CreateExact(1, 4), (resources, jobLauncher) =>
                {
                    jobLauncher.LaunchJob(job);
                    return true;
                });
                workToDos.Add(sampleAndFile, workToDo);
            }
            var benchmark = new Benchmark();
            // All jobs are queued before this single wait, so the samples' work is handed over as
            // one batch.
            _workDoer.DoWork(workToDos).Await();
            _logger.Info($"Total time to reheader {filesNeedingReheader.Count} files: {benchmark.GetElapsedTime()}");
            foreach (var tempFile in reheaderToTempFile.Values)
            {
                tempFile.Delete();
            }
            // Each output location is wrapped as a Vcf, and no index is created for it.
            return outputFilesByInputFile.SelectData(file => new Vcf(file));
        }

        /// <summary>
        /// Maps the enum to the tabix -p preset name. Any other value throws ArgumentException, and
        /// that happens inside the per-sample work, only for files that exist.
        /// </summary>
        private string GetTabixPresetString(TabixFileType fileType)
        {
            switch (fileType)
            {
                case TabixFileType.Bed:
                    return "bed";
                case TabixFileType.Vcf:
                    return "vcf";
                case TabixFileType.Gff:
                    return "gff";
                case TabixFileType.Sam:
                    return "sam";
                default:
                    throw new ArgumentException($"Unsupported tabix file type {fileType}");
            }
        }
    }
}
