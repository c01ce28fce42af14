using System.IO;

namespace Ralnedex.Common.FileSystem
{
    /// <summary>
    /// A file path. Every property reads the disk when asked, so it reflects files that jobs create later.
    /// </summary>
    public interface IFileLocation
    {
        /// <summary>
        /// The file name with its extension.
        /// </summary>
        string Name { get; }
        string FullName { get; }
        bool Exists { get; }
        /// <summary>
        /// The size of the file in bytes.
        /// </summary>
        long Length { get; }
        /// <summary>
        /// The file a symbolic link finally points to, or this file when it is no link.
        /// </summary>
        IFileLocation AsCanonical { get; }
        IDirectoryLocation Directory { get; }
        /// <summary>
        /// Deletes the file; a file that does not exist is no error.
        /// </summary>
        void Delete();
        Stream Open(FileMode mode);
        Stream Open(FileMode mode, FileAccess access);
        Stream OpenRead();
        /// <summary>
        /// Creates the file, or truncates an existing one.
        /// </summary>
        Stream OpenWrite();
        StreamWriter CreateText();
        /// <summary>
        /// Moves the file to destination, replacing any file there.
        /// </summary>
        void MoveTo(IFileLocation destination);
    }
}
