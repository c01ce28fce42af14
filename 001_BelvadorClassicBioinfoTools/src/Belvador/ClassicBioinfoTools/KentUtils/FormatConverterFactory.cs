/*
 * Creates a bedGraph-to-bigWig converter from a stored logger, work doer and command manager. Each
 * call asks the command manager for the "bedGraphToBigWig" command factory.
 */
using System;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Ralnedex.Common;

namespace Belvador.ClassicBioinfoTools.KentUtils
{
    public class FormatConverterFactory
    {
        private readonly ILogger _logger;
        private readonly IWorkDoer _workDoer;
        private readonly ICommandManager _commandManager;

        [Obsolete("pass WorkDoer")]
        public FormatConverterFactory(ILogger logger, IWorkManager workManager, ICommandManager commandManager) : this(logger, workManager.WorkDoer, commandManager)
        {
        }

        public FormatConverterFactory(ILogger logger, IWorkDoer workDoer, ICommandManager commandManager)
        {
            _logger = logger;
            _workDoer = workDoer;
            _commandManager = commandManager;
        }

        /// <summary>
        /// Each call returns a new converter rather than a shared one.
        /// </summary>
        public BedGraphToBigWigConverter GetBedGraphToBigWigConverter()
        {
            var converterCommandFactory = _commandManager.GetCommandFactory("bedGraphToBigWig");
            return new BedGraphToBigWigConverter(_logger, _workDoer, converterCommandFactory);
        }
    }
}
