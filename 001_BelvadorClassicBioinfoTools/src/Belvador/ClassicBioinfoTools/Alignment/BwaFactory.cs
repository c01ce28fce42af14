/*
 * Builds the BWA alignment pipeline and its parts from settings and a command manager. The
 * BwaAligner setting decides both which wrapper is built and which executable name every command
 * factory uses, so alignment, indexing and version queries all run the same binary.
 * GetBwaAlignmentPipeline picks the Mem or Aln wrapper, adds samtools cat and, when sortBams is
 * true, a sorter, then wraps them in BwaAlignmentPipeline.
 */
using System;
using System.Linq.Expressions;
using Ralnedex.Common;
using Belvador.ClassicBioinfoTools.SamTools;
using Belvador.Framework.Checkpointing;
using Belvador.Framework.Logging;
using Belvador.Framework.Settings;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;

namespace Belvador.ClassicBioinfoTools.Alignment
{
    public class BwaFactory
    {
        public enum Aligners
        {
            Mem,
            Aln
        }

        /// <summary>
        /// Each property is expression-bodied, so every access calls CreateSetting again instead of
        /// returning a stored instance.
        /// </summary>
        public static class Settings
        {
            public static Setting<Aligners> BwaAligner => SampleSettings.CreateSetting(name: nameof(BwaAligner),
                    description: "Which BWA aligner to use in the BWA alignment pipeline",
                    defaultValue: Aligners.Mem, constraints: null,
                    converter: null);


            /// <summary>
            /// Read only on the Mem path, together with UseSoftClippingForSupplementaryAlignments.
            /// </summary>
            public static Setting<int> ClippingPenalty => SampleSettings.CreateSetting(nameof(ClippingPenalty),
                "BWA MEM clipping penalty - passed to -L argument",
                defaultValue: 5, constraints: null, converter: null);

            public static Setting<bool> UseSoftClippingForSupplementaryAlignments =>
                SampleSettings.CreateSetting(nameof(UseSoftClippingForSupplementaryAlignments),
                    "Use soft clipping CIGAR operation for supplementary alignments. By default, BWA-MEM uses soft clipping for the primary alignment and hard clipping for supplementary alignments.",
                    defaultValue: false, constraints: null, converter: null);

            /// <summary>
            /// Read only on the Aln path; BwaAlignWrapper omits -q when this is zero or less.
            /// </summary>
            public static Setting<int> QualityTrimming => SampleSettings.CreateSetting(nameof(QualityTrimming),
                "For bwa aln -q",
                defaultValue: 15, constraints: null, converter: null);

            /// <summary>
            /// The literal name matches nameof(UseFastAlignment); this setting is read only on the
            /// Aln path.
            /// </summary>
            public static Setting<bool> UseFastAlignment => SampleSettings.CreateSetting("UseFastAlignment",
                "Add -k 1 to bwa aln and -s to bwa sampe", false, null, null);
        }
           
        public static BwaAlignmentPipeline GetBwaAlignmentPipeline(ILogger logger, ICheckpointRunner checkpointer, IWorkDoer workDoer,
            ICommandManager commands, ISettings settings, bool sortBams)
        {
            IBwaAligner bwaAligner;
            switch (settings.GetSetting(Settings.BwaAligner))
            {
                case Aligners.Mem:
                    bwaAligner = GetBwaMemWrapper(workDoer, commands, settings, sortBams);
                    break;
                case Aligners.Aln:
                    bwaAligner = GetBwaAlignWrapper(workDoer, commands, settings);
                    break;
                // The two defined enum members never reach this branch; any other value cast to
                // Aligners fails here before anything is built.
                default:
                    throw new NotImplementedException();
            }

            var samtoolsFactory = new SamtoolsFactory(logger, workDoer, commands);
            var samtoolsCatWrapper = samtoolsFactory.GetSamtoolsCatWrapper();
            // Passing null tells the pipeline to skip its sort checkpoint.
            var samtoolsSortWrapper = sortBams ? samtoolsFactory.GetSamtoolsSorter() : null;
            return new BwaAlignmentPipeline(checkpointer, bwaAligner, samtoolsCatWrapper, samtoolsSortWrapper);
        }

        public static BwaMemWrapper GetBwaMemWrapper(IWorkDoer workDoer,
            ICommandManager commands, ISettings settings, bool sortBams)
        {
            var bwaVersionGetter = GetBwaVersionGetter(settings, workDoer, commands);
            // because bwa mem does not output BAM, we need to run samtools view to convert it (bwa aln does that)
            ICommandFactory samtoolsView = commands.GetCommandFactory("samtools view");
            // Command names join the executable and a subcommand, e.g. "bwa mem" when the Mem
            // aligner is selected.
            var bwaMem = commands.GetCommandFactory($"{GetBwaExecutableName(settings)} mem");
            var clippingPenalty = settings.GetSetting(Settings.ClippingPenalty);
            var useSoftClippingForSupplementaryAlignments = settings.GetSetting(Settings.UseSoftClippingForSupplementaryAlignments);
            string version = bwaVersionGetter.GetVersion();
            return new BwaMemWrapper(workDoer, bwaMem, samtoolsView, clippingPenalty, useSoftClippingForSupplementaryAlignments, bwaVersionGetter);
        }

        public static BwaAlignWrapper GetBwaAlignWrapper(IWorkDoer workDoer,
            ICommandManager commands, ISettings settings)
        {
            var bwaExecutable = GetBwaExecutableName(settings);
            // All three Aln subcommands share the executable chosen for Aln.
            var bwaAlign = commands.GetCommandFactory($"{bwaExecutable} aln");
            var bwaSampe = commands.GetCommandFactory($"{bwaExecutable} sampe");
            var bwaSamse = commands.GetCommandFactory($"{bwaExecutable} samse");
            var samtoolsView = commands.GetCommandFactory("samtools view");

            var qualityTrimming = settings.GetSetting(Settings.QualityTrimming);
            var useFastAlignment = settings.GetSetting(Settings.UseFastAlignment);

            var bwaVersionGetter = GetBwaVersionGetter(settings, workDoer, commands);

            // Linux is detected once, at construction, and that result fixes how the wrapper
            // writes .sai output and whether it adds -T.
            return new BwaAlignWrapper(workDoer, bwaAlign, bwaSampe, bwaSamse, samtoolsView, CrossPlatform.IsThisLinux(),
                qualityTrimming, useFastAlignment, bwaVersionGetter);
        }

        public static BwaIndexWrapper GetBwaIndexWrapper(ISettings settings,
            IWorkDoer workDoer, ICommandManager commandManager)
        {
            // note: we need to use the same version of bwa as we do for alignment,
            // because the index format sometimes changes too.
            var bwaExecutable = GetBwaExecutableName(settings);
            var bwaIndex = commandManager.GetCommandFactory($"{bwaExecutable} index");
            return new BwaIndexWrapper(workDoer, bwaIndex);
        }

        public static string GetBwaVersion(ISettings settings, IWorkDoer workDoer, ICommandManager commands)
        {
            return GetBwaVersionGetter(settings, workDoer, commands).GetVersion();
        }

        internal static BwaVersionGetter GetBwaVersionGetter(ISettings settings, IWorkDoer workDoer, ICommandManager commands)
        {
            var bwaExecutable = GetBwaExecutableName(settings);
            // The version getter runs the bare executable, with no subcommand.
            var bwaCommand = commands.GetCommandFactory(bwaExecutable);
            return new BwaVersionGetter(workDoer, bwaCommand);
        }

        internal static string GetBwaExecutableName(ISettings settings)
        {
            // Mem and Aln map to differently named executables, so each aligner runs its own
            // installed binary, and indexing follows the same choice.
            switch (settings.GetSetting(Settings.BwaAligner))
            {
                case Aligners.Mem:
                    return "bwa";
                case Aligners.Aln:
                    return "bwa-0.6.1";
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
