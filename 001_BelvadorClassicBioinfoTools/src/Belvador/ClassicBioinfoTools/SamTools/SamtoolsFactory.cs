/*
 * Builds the samtools wrappers, each bound to a command factory for one subcommand and all sharing
 * the same work doer. One SamtoolsVersionGetter, made from the bare "samtools" command, goes to
 * every wrapper except the cat wrapper, so those all report the same versions. Each getter creates
 * a new wrapper and asks the command manager for a new factory on every call.
 */
using System.Collections.Generic;
using Belvador.Framework.Logging;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.SamTools
{
    public class SamtoolsFactory
    {
        private readonly SamtoolsVersionGetter _versionGetter;
        private readonly IWorkDoer _workDoer;
        private readonly ILogger _logger;
        private readonly ICommandManager _commands;

        /// <summary>
        /// Takes the work doer from the work manager and continues in the main constructor.
        /// </summary>
        [System.Obsolete("pass WorkDoer")]
        public SamtoolsFactory(ILogger logger, IWorkManager workManager, ICommandManager commandManager) : this(logger, workManager.WorkDoer, commandManager)
        {
        }

        public SamtoolsFactory(ILogger logger, IWorkDoer workDoer, ICommandManager commandManager)
        {
            _workDoer = workDoer;
            _logger = logger;
            _commands = commandManager;
            // The version getter is the only thing built up front; wrappers are made on demand by
            // the methods below.
            var commandFactory = _commands.GetCommandFactory(new List<string>(), "samtools");
            _versionGetter = new SamtoolsVersionGetter(workDoer, commandFactory);
        }

        public SamtoolsFastaIndexer GetSamtoolsFastaIndexer()
        {
            var samtoolsFastaIndexCommandFactory = _commands.GetCommandFactory("samtools faidx");
            return new SamtoolsFastaIndexer(_logger, _workDoer, samtoolsFastaIndexCommandFactory, _versionGetter);
        }

        public SamtoolsIndexer GetSamtoolsIndexer()
        {
            var samtoolsIndexCommandFactory = _commands.GetCommandFactory("samtools index");
            return new SamtoolsIndexer(_logger, _workDoer, samtoolsIndexCommandFactory, _versionGetter);
        }

        public SamtoolsMerger GetSamtoolsMerger()
        {
            var samtoolsMergerCommandFactory = _commands.GetCommandFactory("samtools merge");
            return new SamtoolsMerger(_logger, _workDoer, samtoolsMergerCommandFactory, _versionGetter);
        }

        public SamtoolsMpileup GetSamtoolsMpileup()
        {
            var samtoolsMpileupCommandFactory = _commands.GetCommandFactory("samtools mpileup");
            return new SamtoolsMpileup(_logger, _workDoer, samtoolsMpileupCommandFactory, _versionGetter);
        }

        public SamtoolsRegionExtractor GetSamtoolsRegionExtractor()
        {
            var samtoolsViewCommandFactory = _commands.GetCommandFactory("samtools view");
            return new SamtoolsRegionExtractor(_logger, _workDoer, samtoolsViewCommandFactory, _versionGetter);
        }

        public SamtoolsSorter GetSamtoolsSorter()
        {
            var samtoolsSortCommandFactory = _commands.GetCommandFactory("samtools sort");
            return new SamtoolsSorter(_logger, _workDoer, samtoolsSortCommandFactory, _versionGetter);
        }

        /// <summary>
        /// The cat wrapper receives neither the logger nor the version getter, so it offers no
        /// version lookup.
        /// </summary>
        public SamtoolsCatWrapper GetSamtoolsCatWrapper()
        {
            var samtoolsCatCommandFactory = _commands.GetCommandFactory("samtools cat");
            return new SamtoolsCatWrapper(_workDoer, samtoolsCatCommandFactory);
        }
    }
}
