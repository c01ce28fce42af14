using Ralnedex.Common.FileSystem;

namespace Belvador.Framework.WorkManagement.CommandBuilding
{
    /// <summary>
    /// A command line built token by token. Every Add returns the command itself.
    /// </summary>
    public interface ICommand
    {
        ICommand AddArgument(string argument);
        /// <summary>
        /// Adds name and value as two tokens; a null or empty value adds only the name, and a name ending in '=' is joined with its value into one token.
        /// </summary>
        ICommand AddArgument(string name, string value);
        ICommand AddArgument(string name, int value);
        ICommand AddArgument(string name, IFileLocation file);
        ICommand AddArgument(string name, IDirectoryLocation folder);
        ICommand AddArgument(IFileLocation file);
        /// <summary>
        /// Adds the text as it is, unquoted, for the shell to read (a redirection or a pipe).
        /// </summary>
        ICommand AddShellMetacharacters(string metacharacters);
        /// <summary>
        /// Pipes this command's output into the other command; arguments added later follow the other command's.
        /// </summary>
        ICommand PipeToCommand(ICommand command);
        JobInfo ToJobInfo(string jobName);
    }
}
