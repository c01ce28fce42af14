/*
 * Chains alignment, per-sample merging and optional sorting, each run as a named checkpoint
 * through the checkpoint runner. The two Run overloads differ only in whether each sample has its
 * own index prefix or all samples share one, and both pass into MergeAndSort. The aligner yields a
 * list of unsorted BAMs per sample, samtools cat turns each list into one BAM, and the sorter,
 * when present, sorts that BAM.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralnedex.Common.FileSystem;
using Belvador.ClassicBioinfoTools.SamTools;
using Belvador.Framework.Checkpointing;
using Belvador.Framework.DataTypes;

namespace Belvador.ClassicBioinfoTools.Alignment
{
    public class BwaAlignmentPipeline
    {
        readonly ICheckpointRunner _checkpointer;
        readonly IBwaAligner _bwaAligner;
        readonly SamtoolsCatWrapper _samtoolsCatWrapper;
        readonly SamtoolsSorter _samtoolsSortWrapper;

        public BwaAlignmentPipeline(ICheckpointRunner checkpointer, IBwaAligner bwaAligner, SamtoolsCatWrapper samtoolsCatWrapper, SamtoolsSorter samtoolsSortWrapper)
        {
            _checkpointer = checkpointer;
            _bwaAligner = bwaAligner;
            _samtoolsCatWrapper = samtoolsCatWrapper;
            _samtoolsSortWrapper = samtoolsSortWrapper;
        }

        public SampleSet<Task<Bam>> Run(SampleSet<List<Fastq>> fastqs, SampleSet<IFileLocation> bwaIndexPrefixes, IDirectoryLocation outputFolder)
        {
            var bamSets = _checkpointer.RunCheckpoint("BWA", () => _bwaAligner.Run(fastqs, bwaIndexPrefixes, outputFolder));
            return MergeAndSort(bamSets, outputFolder);
        }

        public SampleSet<Task<Bam>> Run(SampleSet<List<Fastq>> fastqs, IFileLocation bwaIndexPrefix, IDirectoryLocation outputFolder)
        {
            var bamSets = _checkpointer.RunCheckpoint("BWA", () => _bwaAligner.Run(fastqs, bwaIndexPrefix, outputFolder));
            return MergeAndSort(bamSets, outputFolder);
        }

        SampleSet<Task<Bam>> MergeAndSort(SampleSet<List<Task<Bam>>> unsortedBams, IDirectoryLocation outputFolder)
        {
            var mergedBams = _checkpointer.RunCheckpoint("Samtools Cat", () => _samtoolsCatWrapper.Run(unsortedBams, outputFolder));
            // A null sorter, which BwaFactory passes when sortBams is false, skips the sort
            // checkpoint and returns the merged BAMs unsorted.
            if (_samtoolsSortWrapper != null)
                return _checkpointer.RunCheckpoint("Samtools Sort", () => _samtoolsSortWrapper.Sort(mergedBams, outputFolder));
            return mergedBams;
        }

        public Dictionary<string, string> GetVersions()
        {
            return _bwaAligner.GetVersions();
        }
    }
}
