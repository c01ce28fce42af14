/*
 * Wraps a folder path made absolute once at construction, builds file locations inside it, creates
 * sub-folders, and compares folders by that absolute path text.
 */
using System.IO;

namespace Ralnedex.Common.FileSystem
{
    public class DirectoryLocation : IDirectoryLocation
    {
        public DirectoryLocation(string path)
        {
            FullName = Path.GetFullPath(path);
        }

        public string FullName { get; }

        public IFileLocation GetFileLocation(string fileName)
        {
            return new FileLocation(Path.Combine(FullName, fileName));
        }

        public IDirectoryLocation CreateSubdirectory(string directoryName)
        {
            // Directory.CreateDirectory also succeeds when the folder already exists, so a second
            // call returns the same folder instead of failing.
            return new DirectoryLocation(Directory.CreateDirectory(Path.Combine(FullName, directoryName)).FullName);
        }

        public override bool Equals(object obj)
        {
            // Ordinal, case-sensitive comparison: the same folder spelled with other letter case
            // counts as a different one.
            return obj is DirectoryLocation other && other.FullName == FullName;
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
