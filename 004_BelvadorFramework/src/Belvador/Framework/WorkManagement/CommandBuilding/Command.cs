using System.Collections.Generic;
using System.Linq;
using Ralnedex.Common.FileSystem;

namespace Belvador.Framework.WorkManagement.CommandBuilding
{
    /// <summary>
    /// A command line for bash. Tokens are joined with spaces; a token with white space or a quote in it, or an empty one, is
    /// single-quoted, so a bare "&gt;" or "|" still reaches the shell as an operator.
    /// </summary>
    internal class Command : ICommand
    {
        private readonly string _executable;
        private readonly List<string> _tokens = new List<string>();

        public Command(string executable, IEnumerable<string> arguments)
        {
            _executable = executable;
            foreach (string argument in arguments)
                AddArgument(argument);
        }

        public ICommand AddArgument(string argument)
        {
            _tokens.Add(Quote(argument));
            return this;
        }

        public ICommand AddArgument(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
                return AddArgument(name);
            if (name.EndsWith("="))
                return AddArgument(name + value);
            return AddArgument(name).AddArgument(value);
        }

        public ICommand AddArgument(string name, int value)
        {
            return AddArgument(name, value.ToString());
        }

        public ICommand AddArgument(string name, IFileLocation file)
        {
            return AddArgument(name, file.FullName);
        }

        public ICommand AddArgument(string name, IDirectoryLocation folder)
        {
            return AddArgument(name, folder.FullName);
        }

        public ICommand AddArgument(IFileLocation file)
        {
            return AddArgument(file.FullName);
        }

        public ICommand AddShellMetacharacters(string metacharacters)
        {
            _tokens.Add(metacharacters);
            return this;
        }

        public ICommand PipeToCommand(ICommand command)
        {
            var other = (Command)command;
            _tokens.Add("|");
            _tokens.Add(Quote(other._executable));
            _tokens.AddRange(other._tokens);
            return this;
        }

        public JobInfo ToJobInfo(string jobName)
        {
            return new JobInfo(Quote(_executable), string.Join(" ", _tokens), jobName, System.IO.Directory.GetCurrentDirectory());
        }

        /// <summary>
        /// Single-quotes a token that bash would otherwise split or unquote; a quote inside becomes '\''.
        /// </summary>
        public static string Quote(string token)
        {
            if (token.Length > 0 && !token.Any(c => char.IsWhiteSpace(c) || c == '\'' || c == '"'))
                return token;
            return "'" + token.Replace("'", "'\\''") + "'";
        }
    }
}
