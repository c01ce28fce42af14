using Belvador.Framework.DataTypes;

namespace Belvador.Framework.Settings
{
    public static class DataExtensions
    {
        private static readonly DataColumn<string> AnyColumn = DataColumnFactory.Create<string>("Data", "", "Any column");

        /// <summary>
        /// The samples of the data. Every GetData result holds every sample, so they are the keys
        /// of any column's values.
        /// </summary>
        public static SampleSet<SampleInfo> GetSampleInfos(this IData data)
        {
            return data.GetData(AnyColumn).SelectData((sample, value) => sample);
        }
    }
}
