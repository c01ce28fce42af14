using System;
using System.Linq;
using System.IO;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Belvador.SequencingFiles;

namespace Belvador.ClassicBioinfoTools.KentUtils
{
    /// <summary>
    /// Turns a bedGraph file into a bigwig file by running bedGraphToBigWig with a chrom.sizes file
    /// built from the genome metadata.
    /// </summary>
    public sealed class BedGraphToBigWigConverter : IBedGraphToBigWigConverter
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly ICommandFactory _converterCommandFactory;
        public const string ConverterName = "bedGraphToBigWig";

        [Obsolete("Pass WorkDoer")]
        public BedGraphToBigWigConverter(ILogger logger, IWorkManager workManager, ICommandFactory converterCommandFactory) : this(logger, workManager.WorkDoer, converterCommandFactory)
        {
        }

        public BedGraphToBigWigConverter(ILogger logger, IWorkDoer workDoer, ICommandFactory converterCommandFactory)
        {
            _logger = logger;
            _workDoer = workDoer;
            _converterCommandFactory = converterCommandFactory;
        }

        /// <summary>
        /// Converts a bed graph file into a bigwig file.
        /// </summary>
        /// <param name="sourceFile"> Path to input bed graph file.</param>
        /// <param name="genomeMetadata">Genome metadata with the contig lengths.</param>
        /// <param name="outputDirectory">Output Directory.</param>
        /// <returns>Returns the bigwig file path.</returns>
        public IFileLocation Convert(IFileLocation sourceFile, GenomeMetadata genomeMetadata, IDirectoryLocation outputDirectory)
        {
            // chrom.sizes is written into the output directory and overwrites any earlier file
            // there. Two conversions that share one output directory share this file.
            IFileLocation chromSizesFile = outputDirectory.GetFileLocation("chrom.sizes");
            // The sizes file must be complete before the job starts, because the converter reads
            // it as its second argument.
            CreateChromSizesFile(genomeMetadata, chromSizesFile);
            var bm = new Benchmark();
            const double threads = 1.0;
            const double memory = 0.5;
            var task = new WorkToDo<IFileLocation>(
                WorkResourceRequest.CreateExact(threads, memory),
                (workResources, jobLauncher) =>
                {
                    // The output name comes from the input name with a trailing ".bedgraph"
                    // removed in any case, so "Coverage.bedGraph" gives "Coverage.bigwig". Any
                    // other name keeps its full text.
                    var bigWigFileName = GetBaseFileName(sourceFile.Name) + ".bigwig";
                    var bigWigFile = outputDirectory.GetFileLocation(bigWigFileName);
                    var job =
                        _converterCommandFactory.GetNewCommandBuilder()
                            .AddArgument(sourceFile)
                            .AddArgument(chromSizesFile)
                            .AddArgument(bigWigFile)
                            .ToJobInfo($"bedGraphToBigWig-{sourceFile.Name}");
                    jobLauncher.LaunchJob(job);
                    return bigWigFile;
                });

            // Blocks until the conversion job has finished, so the logged time covers the whole
            // run.
            IFileLocation result = _workDoer.DoWork(task).Result;
            _logger.Info($"Total time to convert {sourceFile.FullName}: {bm.GetElapsedTime()}");

            return result;
        }

        private static void CreateChromSizesFile(GenomeMetadata genomeMetadata, IFileLocation chromSizes)
        {
            using (var stream = chromSizes.OpenWrite())
            using (var writer = new StreamWriter(stream))
            {
                WriteChromSizesFile(genomeMetadata, writer);
            }
        }

        /// <summary>
        /// This function writes a chrom.sizes file which is required by bedGraphToBigWig.
        /// The format is
        /// chr1	195471971
        /// chr2	182113224
        /// </summary>
        /// <param name="genomeMetadata">contains the length of each chromosome</param>
        /// <param name="writer">where to write the result</param>
        internal static void WriteChromSizesFile(GenomeMetadata genomeMetadata, TextWriter writer)
        {
            // One line per contig in the order Contigs() returns them, written as name, tab,
            // length.
            genomeMetadata.Contigs().Select(x => new string[] { x.Name, x.Length.ToString() }).ToList()
                .ForEach(x => writer.WriteLine(String.Join("\t", x)));
        }

        /// <summary>
        /// takes the base name of the file. will return Coverage for Coverage.bedGraph
        /// </summary>
        /// <param name="bedGraphFileName"></param>
        /// <returns></returns>
        private string GetBaseFileName(string bedGraphFileName)
        {
            return bedGraphFileName.ReplaceEnd(".bedgraph", "");
        }
    }
}
