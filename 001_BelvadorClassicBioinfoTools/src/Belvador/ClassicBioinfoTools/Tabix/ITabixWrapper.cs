/*
 * Contract for tabix operations: building per-sample indexes for the file types in TabixFileType,
 * and replacing VCF headers with new header lines.
 */
using System.Collections.Generic;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;

namespace Belvador.ClassicBioinfoTools.Tabix
{
    public interface ITabixWrapper
    {
	SampleSet<IFileLocation> BuildTabixIndex(SampleSet<IFileLocation> filesNeedingIndex, TabixFileType fileType);
	[System.Obsolete("Use ReheaderVcfs signature - pass in Vcf objects and temp folder")]
	SampleSet<IFileLocation> ReheaderVcf(SampleSet<IFileLocation> filesNeedingReheadered, SampleSet<IEnumerable<string>> newHeaderLines);
	/// <summary>
	/// Takes Vcf objects and writes reheadered files into outputDirectory.
	/// </summary>
	SampleSet<Vcf> ReheaderVcfs(SampleSet<Vcf> filesNeedingReheader, SampleSet<IEnumerable<string>> newHeaderLines, IDirectoryLocation outputDirectory);
    }

    public enum TabixFileType
    {
	Bed,
	Vcf,
	Sam,
	Gff
    }
}
