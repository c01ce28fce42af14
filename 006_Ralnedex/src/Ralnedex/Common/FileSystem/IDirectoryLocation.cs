namespace Ralnedex.Common.FileSystem
{
    public interface IDirectoryLocation
    {
        string FullName { get; }
        /// <summary>
        /// The location of a file in this folder. Nothing is created.
        /// </summary>
        IFileLocation GetFileLocation(string fileName);
        /// <summary>
        /// Creates the sub-folder, or returns the one that already exists.
        /// </summary>
        IDirectoryLocation CreateSubdirectory(string directoryName);
    }
}
