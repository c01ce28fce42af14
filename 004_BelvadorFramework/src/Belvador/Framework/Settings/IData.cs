using Belvador.Framework.DataTypes;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Per-sample values of a sample sheet.
    /// </summary>
    public interface IData
    {
        /// <summary>
        /// One value for every sample of the sheet; a column the sheet lacks gives its default to
        /// every sample.
        /// </summary>
        SampleSet<T> GetData<T>(DataColumn<T> dataColumn);

        /// <summary>
        /// Whether the sheet has the column.
        /// </summary>
        bool HasData<T>(DataColumn<T> dataColumn);
    }
}
