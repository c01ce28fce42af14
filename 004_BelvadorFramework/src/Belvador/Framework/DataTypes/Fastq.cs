using Ralnedex.Common.FileSystem;

namespace Belvador.Framework.DataTypes
{
    /// <summary>
    /// One read set: Read1, and Read2 for paired-end reads.
    /// </summary>
    public class Fastq
    {
        public Fastq(IFileLocation read1, IFileLocation read2 = null)
        {
            Read1 = read1;
            Read2 = read2;
        }

        public IFileLocation Read1 { get; }
        public IFileLocation Read2 { get; }
        public bool IsPairedEnd => Read2 != null;
    }
}
