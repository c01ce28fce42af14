using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belvador.Framework.WorkManagement.CommandBuilding
{
    /// <summary>
    /// Finds executables in the given folders first (each folder with the sub-folders asked for), then on the PATH.
    /// </summary>
    public class ExecutableProcessor : IExecutableProcessor
    {
        private readonly List<string> _folders;

        public ExecutableProcessor(params string[] folders)
        {
            _folders = folders.Select(Path.GetFullPath).ToList();
        }

        public string GetExecutable(string executableName, params string[] subFolders)
        {
            foreach (string folder in _folders)
            {
                string path = Path.Combine(new[] { folder }.Concat(subFolders).Append(executableName).ToArray());
                if (File.Exists(path))
                    return path;
            }
            string searchPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string folder in searchPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string path = Path.Combine(folder, executableName);
                if (File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException($"Executable {executableName} was found neither in {string.Join(", ", _folders)} nor on the PATH");
        }
    }
}
