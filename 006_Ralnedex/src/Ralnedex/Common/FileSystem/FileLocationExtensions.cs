using System.IO;

namespace Ralnedex.Common.FileSystem
{
    public static class FileLocationExtensions
    {
        /// <summary>
        /// The file in the same folder with suffix appended to its name: ref.fa gives ref.fa.fai.
        /// </summary>
        public static IFileLocation AppendName(this IFileLocation file, string suffix)
        {
            return new FileLocation(file.FullName + suffix);
        }

        /// <summary>
        /// The file whose path has oldEnd replaced by newEnd; the same path when it does not end with oldEnd.
        /// </summary>
        public static IFileLocation ReplaceEnd(this IFileLocation file, string oldEnd, string newEnd)
        {
            return new FileLocation(file.FullName.ReplaceEnd(oldEnd, newEnd));
        }

        /// <summary>
        /// Moves the file to destination and leaves a symbolic link to it at the old path. Returns the new location.
        /// </summary>
        public static IFileLocation MoveAndLink(this IFileLocation file, IFileLocation destination)
        {
            file.MoveTo(destination);
            File.CreateSymbolicLink(file.FullName, destination.FullName);
            return destination;
        }

        public static IFileLocation MoveAndLinkInto(this IFileLocation file, IDirectoryLocation directory)
        {
            return file.MoveAndLink(directory.GetFileLocation(file.Name));
        }

        /// <summary>
        /// Makes destination a relative symbolic link to the file, or a copy of it where no link can be made. The file stays.
        /// </summary>
        public static IFileLocation CreateRelativeSymlinkOrCopy(this IFileLocation file, IFileLocation destination)
        {
            destination.Delete();
            try
            {
                File.CreateSymbolicLink(destination.FullName, Path.GetRelativePath(destination.Directory.FullName, file.FullName));
            }
            catch (IOException)
            {
                File.Copy(file.FullName, destination.FullName, true);
            }
            return destination;
        }
    }
}
