/*
 * Creates a VcfReheaderUtility for a TabixWrapper and, when the ExtraVcfHeader setting is present,
 * queues its value as a header line for every file later reheadered.
 */
using System;
using Belvador.ClassicBioinfoTools.Tabix;
using Belvador.Framework.Settings;

namespace Belvador.ClassicBioinfoTools
{
    public static class VcfReheaderUtilityFactory
    {
        public class Settings
        {
            /// <summary>
            /// A new Setting object is created on each access.
            /// </summary>
            public static Setting<string> ExtraVcfHeader => SampleSettings.CreateSetting<string>("ExtraVcfHeader", "Additional vcf header line");
        }

        public static VcfReheaderUtility GetVcfReheaderUtility(ISettings sampleSettings, TabixWrapper tabixWrapper)
        {
            string extraHeader = null;
            var vcfReheaderUtility = new VcfReheaderUtility(tabixWrapper);
            if (sampleSettings.HasSetting(Settings.ExtraVcfHeader))
            {
                extraHeader = sampleSettings.GetSetting(Settings.ExtraVcfHeader);
                // An empty value is dropped by AddHeaderLineToAllFiles, and a value without "##"
                // gets that prefix.
                vcfReheaderUtility.AddHeaderLineToAllFiles(extraHeader);
            }
            return vcfReheaderUtility;
        }

        [Obsolete("Pass in ISettings instead of ISampleSettings")]
        public static VcfReheaderUtility GetVcfReheaderUtility(ISampleSettings sampleSettings, TabixWrapper tabixWrapper)
        {
            // The cast selects the ISettings overload, so both overloads share one code path.
            return GetVcfReheaderUtility((ISettings)sampleSettings, tabixWrapper);
        }
    }
}
