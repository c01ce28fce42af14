using System;
using Ralnedex.Common.FileSystem;

namespace Belvador.Framework.DataTypes
{
    /// <summary>
    /// A VCF file; its tabix index is expected at the same path with ".tbi" appended.
    /// </summary>
    public class Vcf
    {
        public Vcf(IFileLocation vcfFile)
        {
            VcfFile = vcfFile;
        }

        public IFileLocation VcfFile { get; }
        public IFileLocation TabixIndex => VcfFile.AppendName(".tbi");

        /// <summary>
        /// Moves the VCF, and its index when there is one, to destination with mover(from, to).
        /// </summary>
        public Vcf Move(IFileLocation destination, Action<IFileLocation, IFileLocation> mover)
        {
            var moved = new Vcf(destination);
            if (TabixIndex.Exists)
                mover(TabixIndex, moved.TabixIndex);
            mover(VcfFile, destination);
            return moved;
        }
    }
}
