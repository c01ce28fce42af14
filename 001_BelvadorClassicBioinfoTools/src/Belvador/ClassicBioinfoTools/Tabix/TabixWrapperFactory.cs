/*
 * Builds a TabixWrapper from a logger, a way to run work and a command manager. The overloads
 * differ only in how they obtain the IWorkDoer and ICommandManager. All of them end by requesting
 * a command factory for the "tabix" executable with no extra arguments.
 */
using System;
using Belvador.Framework.Logging;
using Belvador.Framework.Settings;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.Tabix
{
    public class TabixWrapperFactory
    {
        [Obsolete("Use GetTabixWrapper(ILogger logger, IWorkManager workManager, ICommandManager commandManager)", false)]
        public TabixWrapper GetTabixWrapper(ILogger logger, IWorkManager workManager, IExecutableProcessor executables)
        {
            // The executables are wrapped in a new CommandManager and handed to the static
            // overload below.
            ICommandManager commandManager = new CommandManager(executables);
            return GetTabixWrapper(logger, workManager, commandManager);
        }

        [Obsolete("Pass WorkDoer")]
        public static TabixWrapper GetTabixWrapper(ILogger logger, IWorkManager workManager, ICommandManager commandManager)
        {
            ICommandFactory commandFactory = commandManager.GetCommandFactory("tabix", Array.Empty<string>());
            // The work doer is taken from the work manager.
            return new TabixWrapper(logger, workManager.WorkDoer, commandFactory);
        }

        public static TabixWrapper GetTabixWrapper(ILogger logger, IWorkDoer workDoer, ICommandManager commandManager)
        {
            ICommandFactory commandFactory = commandManager.GetCommandFactory("tabix", Array.Empty<string>());
            return new TabixWrapper(logger, workDoer, commandFactory);
        }
    }
}
