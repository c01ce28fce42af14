using System.Collections.Generic;

namespace Belvador.Framework.WorkManagement.CommandBuilding
{
    /// <summary>
    /// Makes commands for one executable, each starting with the same leading arguments.
    /// </summary>
    internal class CommandFactory : ICommandFactory
    {
        private readonly string _executable;
        private readonly List<string> _arguments;

        public CommandFactory(string executable, IEnumerable<string> arguments)
        {
            _executable = executable;
            _arguments = new List<string>(arguments);
        }

        public ICommand GetNewCommandBuilder()
        {
            return new Command(_executable, _arguments);
        }
    }
}
