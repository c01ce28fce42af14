/*
 * Builds a CoveragePipeline by asking one command manager for the bgzip, bedtools and
 * bedGraphToBigWig command factories and a tabix wrapper, all sharing one logger and work doer.
 * The older overloads only convert their arguments, executables into a CommandManager and a work
 * manager into its WorkDoer, so every path ends at the last overload.
 */
using System;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.Checkpointing;
using Belvador.Framework.Logging;
using Belvador.Framework.Settings;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Belvador.ClassicBioinfoTools.Tabix;

namespace Belvador.ClassicBioinfoTools.BedTools
{
  public class CoveragePipelineFactory
  {
    [Obsolete("Use CreateCoveragePipeline with CommandManager")]
    public static ICoveragePipeline CreateCoveragePipeline(
      ILogger logger,
      IWorkManager workManager,
      ICheckpointRunner checkpointer,
      IExecutableProcessor executables)
    {
      ICommandManager commandManager =
        new CommandManager(executables);
      return CreateCoveragePipeline(
        logger, workManager, checkpointer, commandManager);
    }

    [Obsolete("Pass in WorkDoer")]
    public static ICoveragePipeline CreateCoveragePipeline(
        ILogger logger,
        IWorkManager workManager,
        ICheckpointRunner checkpointer,
        ICommandManager commandManager)
      => CreateCoveragePipeline(logger, workManager.WorkDoer, checkpointer, commandManager);

    /// <summary>
    /// The tool names passed to GetCommandFactory must match the names the command manager knows.
    /// </summary>
    public static ICoveragePipeline CreateCoveragePipeline(
      ILogger logger,
      IWorkDoer workDoer,
      ICheckpointRunner checkpointer,
      ICommandManager commandManager)
    {
      ICommandFactory commandFactoryBgZip =
        commandManager.GetCommandFactory("bgzip");
      ICommandFactory commandFactoryBedTools =
        commandManager.GetCommandFactory("bedtools");
      ICommandFactory commandFactoryBedGraphToBigWig =
        commandManager.GetCommandFactory("bedGraphToBigWig");
      TabixWrapper tabix =
        TabixWrapperFactory.GetTabixWrapper(logger, workDoer, commandManager);
      return new CoveragePipeline(logger, workDoer,
        checkpointer, tabix,
        commandFactoryBgZip, commandFactoryBedTools,
        commandFactoryBedGraphToBigWig);
    }
  }
}
