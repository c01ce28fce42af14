/*
 * Convenience overload that aligns every sample against the same bwa index prefix. It does this by
 * mapping each sample in fastqs to that one prefix.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.Alignment
{
    public static class IBwaAlignerExtension
    {
	public static SampleSet<List<Task<Bam>>> Run(
		this IBwaAligner aligner,
		SampleSet<List<Fastq>> fastqs,
		IFileLocation bwaIndexPrefix,
		IDirectoryLocation outputFolder)
	    => aligner.Run(fastqs, fastqs.SelectData(_ => bwaIndexPrefix), outputFolder);
    }
}
