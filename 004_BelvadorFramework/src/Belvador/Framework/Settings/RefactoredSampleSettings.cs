/*
 * Exposes one object that answers the sections, settings, data and sample-sheet interfaces
 * together by forwarding each call to the ISections, ISettings or IData it was built with. The
 * string-keyed legacy methods build a throwaway Setting or DataColumn from the key at call time
 * and then resolve it through those same forwarded lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvador.Framework.DataTypes;

namespace Belvador.Framework.Settings
{
	/// <summary>
	/// Reads sample sheets to get setting values and data.
	/// </summary>
	[Obsolete("Use ISettings and IData. This class exists only to enable the transition.")]
	internal class RefactoredSampleSettings : ISections, ISettings, IData, ISampleSettings
	{
		private readonly ISections _sections;
		private readonly ISettings _settings;
		private readonly IData _data;
	    private readonly string _sampleSheetPath;

		internal RefactoredSampleSettings(ISections sections, ISettings settings, IData data, string sampleSheetPath)
		{
			_settings = settings;
			_data = data;
			_sections = sections;
		    _sampleSheetPath = sampleSheetPath;
		}

		#region IData

		public SampleSet<T> GetData<T>(DataColumn<T> dataColumn)
		{
			return _data.GetData(dataColumn);
		}

		public bool HasData<T>(DataColumn<T> dataColumn)
		{
			return _data.HasData(dataColumn);
		}

		#endregion

		#region ISettings

		/// <summary>
		/// Throws SettingNotFoundException<typeparam name="T"></typeparam> if setting is not found.
		/// </summary>
	    public T GetSetting<T>(Setting<T> setting)
	    {
	        return _settings.GetSetting(setting);
	    }

		/// <summary>
		/// Determines whether the specified setting has been set. If the setting is not found, 
		/// a check is performed to see if a default value is present.
		/// </summary>
		public bool HasSetting<T>(Setting<T> setting)
		{
			return _settings.HasSetting(setting);
		}

        #endregion

        #region ISections

        public List<string[]> GetSection(string sectionName)
		{
			return _sections.GetSection(sectionName);
		}

		#endregion

		public string SampleSheetPath => _sampleSheetPath;

        public void CheckUnusedEntries()
		{
			//There currently are no unused entries
		}

		public SampleSet<List<string>> GetDataColumn(string key)
		{
			// If the data has the column, its values are returned; otherwise each sample gets a
			// list holding one null, so the result still has one entry per sample instead of an
			// error.
			var column = SampleSettings.CreateColumnAllowMultipleValues<string>(key, "Needs to be refactored", null, str => str);
			if (HasData(column))
				return GetData(column);
			return _data.GetSampleInfos().SelectData(sample => new List<string>{null});

		}

		public string GetHeader(string key)
		{
			// Looks the key up in the "Header" section with a null default value and an identity
			// converter.
			var setting = Setting<string>.Create("Header", key, "Needs to be refactored", null, null, (str) => str);
			return GetSetting(setting);
		}

		public string GetManifest(string key)
		{
			var setting = Setting<string>.Create("Manifests", key, "Needs to be refactored", null, null, (str) => str);
			return GetSetting(setting);
		}

		public IEnumerable<string> GetManifestKeys()
		{
			// The keys are the first token of each line in the "Manifests" section.
			return _sections.GetSection("Manifests").Select(line => line[0]);
		}

		public SampleSet<SampleInfo> GetSamples()
		{
			return this.GetSampleInfos();
		}

		public string GetSetting(string key)
		{
			// Five arguments select the CreateSetting overload that takes a default value, so this
			// is a "Settings"-section setting with a null default.
			var setting = SampleSettings.CreateSetting<string>(key, "Needs to be refactored", null, null, str => str);
			return GetSetting(setting);
		}

		public IEnumerable<string> GetSettingKeys()
		{
			// The keys are the first token of each line in the "Settings" section.
			return _sections.GetSection("Settings").Select(line => line[0]);
		}
	}
}
