using System;
using Belvador.Framework.Logging;

namespace Belvador.Framework.Checkpointing
{
    /// <summary>
    /// Runs each step at once, in call order, logging its name.
    /// </summary>
    public class CheckpointRunner : ICheckpointRunner
    {
        private readonly ILogger _logger;

        public CheckpointRunner(ILogger logger)
        {
            _logger = logger;
        }

        public T RunCheckpoint<T>(string stepName, Func<T> step)
        {
            _logger.Info($"Running checkpoint {stepName}");
            return step();
        }
    }
}
