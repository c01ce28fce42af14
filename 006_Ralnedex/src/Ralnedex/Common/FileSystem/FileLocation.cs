/*
 * Implements the file-path abstraction over System.IO: the path is made absolute once, and each
 * property or method then acts on the disk at call time, so Exists, Length and AsCanonical can
 * change between calls; equality, hashing and ToString use the absolute path.
 */
using System.IO;

namespace Ralnedex.Common.FileSystem
{
    public class FileLocation : IFileLocation
    {
        public FileLocation(string path)
        {
            FullName = Path.GetFullPath(path);
        }

        public string Name => Path.GetFileName(FullName);
        public string FullName { get; }
        public bool Exists => File.Exists(FullName);
        /// <summary>
        /// FileInfo.Length throws FileNotFoundException for a missing file rather than giving 0.
        /// </summary>
        public long Length => new FileInfo(FullName).Length;
        public IDirectoryLocation Directory => new DirectoryLocation(Path.GetDirectoryName(FullName));

        public IFileLocation AsCanonical
        {
            get
            {
                // With true, a chain of links is followed to its end; null means the path is no
                // link, so this file is returned.
                FileSystemInfo target = new FileInfo(FullName).ResolveLinkTarget(true);
                return target == null ? this : new FileLocation(target.FullName);
            }
        }

        public void Delete()
        {
            File.Delete(FullName);
        }

        public Stream Open(FileMode mode)
        {
            return new FileStream(FullName, mode);
        }

        public Stream Open(FileMode mode, FileAccess access)
        {
            return new FileStream(FullName, mode, access);
        }

        public Stream OpenRead()
        {
            return File.OpenRead(FullName);
        }

        public Stream OpenWrite()
        {
            // FileMode.Create truncates an existing file, so no old bytes remain past the new end.
            return Open(FileMode.Create, FileAccess.Write);
        }

        public StreamWriter CreateText()
        {
            return File.CreateText(FullName);
        }

        public void MoveTo(IFileLocation destination)
        {
            File.Move(FullName, destination.FullName, true);
        }

        public override bool Equals(object obj)
        {
            return obj is FileLocation other && other.FullName == FullName;
        }

        public override int GetHashCode()
        {
            return FullName.GetHashCode();
        }

        public override string ToString()
        {
            return FullName;
        }
    }
}
