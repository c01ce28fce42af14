namespace Belvador.Framework.WorkManagement.CommandBuilding
{
    public interface IExecutableProcessor
    {
        /// <summary>
        /// The full path of the executable, found under the given sub-folders (for example "Manta", "libexec").
        /// </summary>
        string GetExecutable(string executableName, params string[] subFolders);
    }
}
