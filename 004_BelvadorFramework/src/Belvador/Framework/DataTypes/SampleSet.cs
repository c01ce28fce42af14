using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Belvador.Framework.DataTypes
{
    /// <summary>
    /// One value per sample, kept in the order the samples were added. Enumerates KeyValuePairs of sample and value.
    /// </summary>
    public class SampleSet<T> : IEnumerable<KeyValuePair<SampleInfo, T>>
    {
        private readonly List<SampleInfo> _samples = new List<SampleInfo>();
        private readonly Dictionary<SampleInfo, T> _data = new Dictionary<SampleInfo, T>();

        public int Count => _samples.Count;

        public IEnumerable<SampleInfo> Keys => _samples;
        public IEnumerable<SampleInfo> SampleInfos => _samples;
        public IEnumerable<T> Values => _samples.Select(sample => _data[sample]);
        public IEnumerable<T> SampleData => Values;

        /// <summary>
        /// Getting a sample that is not in the set throws; setting one adds it.
        /// </summary>
        public T this[SampleInfo sample]
        {
            get { return _data[sample]; }
            set
            {
                if (!_data.ContainsKey(sample))
                    _samples.Add(sample);
                _data[sample] = value;
            }
        }

        /// <summary>
        /// Adds a sample; adding a sample twice throws.
        /// </summary>
        public void Add(SampleInfo sample, T value)
        {
            _data.Add(sample, value);
            _samples.Add(sample);
        }

        public IEnumerator<KeyValuePair<SampleInfo, T>> GetEnumerator()
        {
            return _samples.Select(sample => new KeyValuePair<SampleInfo, T>(sample, _data[sample])).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
