/*
 * Builds MACS2 peak callers from shared dependencies and the sample settings. The constructor
 * creates one version getter from a plain macs2 command environment and keeps it, so every peak
 * caller this factory makes shares that getter. Each call to GetMac2PeakCaller reads the three
 * CallPeakSettings values at that moment and passes them, with a fresh "macs2 callpeak" command
 * environment, to the new caller. CallPeakSettings declares those settings with their help text
 * and defaults, plus a validator and a normalizer for KeepDup.
 */
using Belvador.Framework.Logging;
using Belvador.Framework.Settings;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using System.Collections.Generic;
using System.Linq;

namespace Belvador.ClassicBioinfoTools.Macs2
{
	public class Macs2Factory
	{
		private readonly Macs2VersionGetter _versionGetter;
		private readonly IWorkDoer _workDoer;
		private readonly ILogger _logger;
		private readonly ISettings _settings;
		private ICommandManager _cmdManager;

		public Macs2Factory(ILogger logger, ISettings settings, IWorkDoer workDoer, ICommandManager commandManager)
		{
			_workDoer = workDoer;
			_logger = logger;
			_settings = settings;
			_cmdManager = commandManager;
			// The version getter gets its own environment for the bare tool name, separate from
			// the callpeak environment that is built for each peak caller.
			var cmdEnv = _cmdManager.GetEnvironmentCommandFactory(new List<string>(), "macs2");
			_versionGetter = new Macs2VersionGetter(workDoer, cmdEnv);
		}

		public Macs2PeakCaller GetMac2PeakCaller()
		{
			var cmdEnv = _cmdManager.GetEnvironmentCommandFactory("macs2 callpeak");
			// Settings are read on each call rather than in the constructor, so each caller
			// carries the values that are current when it is made.
			string keepDup = _settings.GetSetting(CallPeakSettings.KeepDup);
			bool broad = _settings.GetSetting(CallPeakSettings.Broad);
			bool callSummits = _settings.GetSetting(CallPeakSettings.CallSummits);
			return new Macs2PeakCaller(_logger, _workDoer, cmdEnv, _versionGetter, keepDup, broad, callSummits);
		}

		public class CallPeakSettings
		{
			/// <summary>
			/// KeepDup defaults to auto. The validator accepts exactly auto, all, or a string made
			/// only of digits such as 5, and the last delegate lowercases the value.
			/// </summary>
			public static Setting<string> KeepDup = SampleSettings.CreateSetting(nameof(KeepDup),
				"'auto': MACS calculates the maximum tags at the exact same location based on binomal distribution using 1e-5 as pvalue cutoff.'all': Keeps every tags. If an integer is given, at most this number of tags will be kept at the same location.",
			"auto",
			s => (s == "auto" || s == "all") || s.All(c => char.IsDigit(c)),
			s => s.ToLowerInvariant());

			public static Setting<bool> Broad = SampleSettings.CreateSetting(nameof(Broad),
				"When this flag is on, MACS will try to composite broad regions in BED12 ( a gene-model-like format ) by putting nearby highly enriched regions into a broad region with loose cutoff. The broad region is controlled by another cutoff through --broad-cutoff. The maximum length of broad region length is 4 times of d from MACS.",
				false);

			public static Setting<bool> CallSummits = SampleSettings.CreateSetting(nameof(CallSummits),
				"MACS will now reanalyze the shape of signal profile (p or q-score depending on cutoff setting) to deconvolve subpeaks within each peak called from general procedure. It's highly recommended to detect adjacent binding events. While used, the output subpeaks of a big peak region will have the same peak boundaries, and different scores and peak summit positions.",
				false);
		}
	}
}
