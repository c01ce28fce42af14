/*
 * Contract for a bwa aligner that gives one pending Bam per sample FASTQ, using a per-sample index
 * prefix.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;

namespace Belvador.ClassicBioinfoTools.Alignment
{
    public interface IBwaAligner
    {
	SampleSet<List<Task<Bam>>> Run(SampleSet<List<Fastq>> fastqs, SampleSet<IFileLocation> bwaIndexPrefixes, IDirectoryLocation outputFolder);

	Dictionary<string, string> GetVersions();
    }
}
