using System;

namespace Belvador.Framework.Checkpointing
{
    public interface ICheckpointRunner
    {
        /// <summary>
        /// Runs one named step of a pipeline and returns its result.
        /// </summary>
        T RunCheckpoint<T>(string stepName, Func<T> step);
    }
}
