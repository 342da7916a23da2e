// Replaces Branomex.Shared.Timing (the maker's shared timing helpers): a cache whose entries expire after a fixed time.
using System.Collections.Generic;
using System.Linq;

namespace Branomex.Shared.Timing
{
    /// <summary>
    /// Remembers values per key for a fixed lifetime. A lookup hits only for an equal key stored
    /// less than the lifetime ago; expired entries are dropped on the next Store.
    /// </summary>
    public sealed class TimedContextCache<TKey, TValue>
    {
        private readonly double _lifetimeSeconds;
        private readonly Dictionary<TKey, (double StoredAt, TValue Value)> _entries = new();

        public TimedContextCache(double lifetimeSeconds) => _lifetimeSeconds = lifetimeSeconds;

        public bool TryGet(TKey key, double now, out TValue value)
        {
            if (_entries.TryGetValue(key, out var entry) && now - entry.StoredAt < _lifetimeSeconds)
            {
                value = entry.Value;
                return true;
            }
            value = default;
            return false;
        }

        public void Store(TKey key, double now, TValue value)
        {
            foreach (var expired in _entries.Where(e => now - e.Value.StoredAt >= _lifetimeSeconds).Select(e => e.Key).ToList())
                _entries.Remove(expired);
            _entries[key] = (now, value);
        }

        public void Clear() => _entries.Clear();
    }
}
