using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Records which entries were used and reports the others. Thread safe.
    /// </summary>
    internal class UsedEntryTracker<T>
    {
        private readonly List<T> _entries;
        private readonly HashSet<T> _used;
        private readonly Action<T> _onUnused;

        public UsedEntryTracker(IEnumerable<T> entries, Action<T> onUnused, IEqualityComparer<T> comparer)
        {
            _entries = entries.ToList();
            _onUnused = onUnused;
            _used = new HashSet<T>(comparer);
        }

        /// <summary>
        /// Marks the entry used; an entry not among those tracked is accepted too.
        /// </summary>
        public void TrackEntry(T entry)
        {
            lock (_used)
                _used.Add(entry);
        }

        /// <summary>
        /// Calls onUnused for each entry never tracked, in the order the entries were given.
        /// </summary>
        public void CheckForUnusedEntries()
        {
            List<T> unused;
            lock (_used)
                unused = _entries.Where(entry => !_used.Contains(entry)).ToList();
            unused.ForEach(_onUnused);
        }
    }
}
