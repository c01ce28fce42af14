using System.IO;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;

namespace Belvador.Manifests.RnaAmplicon
{
    /// <summary>
    /// Opens manifest files. Only plain text manifests are supported: encrypted manifests can be
    /// neither read nor written.
    /// </summary>
    public static class RnaAmpliconEncryptionHandler
    {
        /// <summary>
        /// Opens the file as text.
        /// </summary>
        public static StreamReader GetReaderForFile(IFileLocation file)
        {
            return new StreamReader(file.OpenRead());
        }

        /// <summary>
        /// Creates (or truncates) the file as text; encrypt: true throws before the file is touched.
        /// </summary>
        public static StreamWriter GetWriterForFile(IFileLocation file, bool encrypt)
        {
            if (encrypt)
                throw new RalnedexException($"Cannot write {file.FullName}: encrypted RNA amplicon manifests are not supported");
            return new StreamWriter(file.OpenWrite());
        }
    }
}
