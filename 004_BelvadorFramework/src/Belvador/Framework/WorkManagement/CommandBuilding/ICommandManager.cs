using System.Collections.Generic;

namespace Belvador.Framework.WorkManagement.CommandBuilding
{
    /// <summary>
    /// Gives command factories by command: the first word of the command names the tool, the rest are leading arguments
    /// baked into every command the factory makes (for example "samtools view").
    /// </summary>
    public interface ICommandManager
    {
        ICommandFactory GetCommandFactory(string command);
        /// <summary>
        /// The command's factory with args added after the command's own leading arguments.
        /// </summary>
        ICommandFactory GetCommandFactory(string command, string[] args);
        ICommandFactory GetCommandFactory(List<string> args, string command);
        /// <summary>
        /// The executable found in toolFolder/subFolder, for example GetChromDepth in Manta/libexec.
        /// </summary>
        ICommandFactory GetCommandFactory(string executable, string toolFolder, string subFolder);
        ICommandFactory GetEnvironmentCommandFactory(string command);
        ICommandFactory GetEnvironmentCommandFactory(List<string> args, string command);
    }
}
