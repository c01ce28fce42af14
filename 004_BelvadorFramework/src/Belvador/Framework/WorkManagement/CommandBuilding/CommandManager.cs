using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvador.Framework.WorkManagement.CommandBuilding
{
    public class CommandManager : ICommandManager
    {
        private readonly IExecutableProcessor _executables;

        public CommandManager(IExecutableProcessor executables)
        {
            _executables = executables;
        }

        public ICommandFactory GetCommandFactory(string command)
        {
            return GetCommandFactory(command, Array.Empty<string>());
        }

        public ICommandFactory GetCommandFactory(string command, string[] args)
        {
            string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new CommandFactory(_executables.GetExecutable(words[0]), words.Skip(1).Concat(args));
        }

        public ICommandFactory GetCommandFactory(List<string> args, string command)
        {
            return GetCommandFactory(command, args.ToArray());
        }

        public ICommandFactory GetCommandFactory(string executable, string toolFolder, string subFolder)
        {
            return new CommandFactory(_executables.GetExecutable(executable, toolFolder, subFolder), Array.Empty<string>());
        }

        public ICommandFactory GetEnvironmentCommandFactory(string command)
        {
            return GetCommandFactory(command);
        }

        public ICommandFactory GetEnvironmentCommandFactory(List<string> args, string command)
        {
            return GetCommandFactory(args, command);
        }
    }
}
