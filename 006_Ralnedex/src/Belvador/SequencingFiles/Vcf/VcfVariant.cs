using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Belvador.SequencingFiles.Vcf
{
    /// <summary>
    /// One VCF record. ToString writes the record line from the fields.
    /// </summary>
    public class VcfVariant
    {
        public string ReferenceName;
        /// <summary>
        /// The POS column, written as stored.
        /// </summary>
        public int ReferencePosition;
        public string Identifier;
        public string ReferenceAllele;
        public string[] VariantAlleles;
        /// <summary>
        /// False when QUAL is ".".
        /// </summary>
        public bool HasQuality;
        public double Quality;
        public string Filters;
        /// <summary>
        /// The INFO keys in the order they are written.
        /// </summary>
        public string[] InfoTagOrder;
        /// <summary>
        /// INFO values by key; a null value is a flag, written as the key alone.
        /// </summary>
        public Dictionary<string, string> InfoFields;
        /// <summary>
        /// The FORMAT keys in the order they are written.
        /// </summary>
        public string[] GenotypeTagOrder;
        /// <summary>
        /// One dictionary of FORMAT key to value per sample column, in sample order.
        /// </summary>
        public List<Dictionary<string, string>> GenotypeColumns;

        /// <summary>
        /// Adds a filter: it replaces "PASS" or "." and is otherwise appended with ';'.
        /// </summary>
        public void AddFilter(string filter)
        {
            if (string.IsNullOrEmpty(Filters) || Filters == "PASS" || Filters == ".")
                Filters = filter;
            else if (!Filters.Split(';').Contains(filter))
                Filters += ";" + filter;
        }

        public override string ToString()
        {
            var columns = new List<string>
            {
                ReferenceName,
                ReferencePosition.ToString(CultureInfo.InvariantCulture),
                Identifier,
                ReferenceAllele,
                VariantAlleles == null || VariantAlleles.Length == 0 ? "." : string.Join(",", VariantAlleles),
                HasQuality ? Quality.ToString(CultureInfo.InvariantCulture) : ".",
                Filters,
                InfoTagOrder == null || InfoTagOrder.Length == 0
                    ? "."
                    : string.Join(";", InfoTagOrder.Select(key => InfoFields[key] == null ? key : $"{key}={InfoFields[key]}"))
            };
            if (GenotypeTagOrder != null && GenotypeTagOrder.Length > 0)
            {
                columns.Add(string.Join(":", GenotypeTagOrder));
                foreach (var sample in GenotypeColumns)
                    columns.Add(string.Join(":", GenotypeTagOrder.Where(sample.ContainsKey).Select(tag => sample[tag])));
            }
            return string.Join("\t", columns);
        }
    }
}
