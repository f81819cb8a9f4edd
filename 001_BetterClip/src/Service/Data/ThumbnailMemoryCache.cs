/*
 * Caches thumbnails by path and height under one lock, and stamps an entry from a shared counter
 * on every hit and store. Remember evicts the entries with the lowest stamps once the count
 * exceeds the limit. GetOrLoad combines a lookup with Remember.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterClip.Service.Data;

/// <summary>
/// Bounded path+height keyed thumbnail cache. Paths are matched ordinally and
/// case-sensitively and are never canonicalized. When the cache grows past its limit,
/// the least-recently-used entries are evicted.
/// </summary>
public sealed class ThumbnailMemoryCache<T> where T : class
{
    private readonly object _gate = new object();
    private readonly Dictionary<ThumbnailKey, Entry> _items =
        new Dictionary<ThumbnailKey, Entry>();
    private readonly int _maxSize;
    /// <summary>
    /// Stamp source that only grows, where a larger stamp means more recent use; it is read and
    /// bumped only under _gate.
    /// </summary>
    private long _accessOrder;
    public ThumbnailMemoryCache(int maxSize)
    {
        // A negative limit becomes 0, and with a limit of 0 each Remember evicts the entry it just
        // stored, so nothing stays cached.
        _maxSize = Math.Max(0, maxSize);
    }

    public bool TryGet(string path, int height, out T thumbnail)
    {
        lock (_gate)
        {
            if (_items.TryGetValue(new ThumbnailKey(path, height), out var entry))
            {
                // A hit counts as a use and moves this entry away from eviction.
                entry.LastAccessOrder = ++_accessOrder;
                thumbnail = entry.Value!;
                return true;
            }
        }
        thumbnail = default!;
        return false;
    }

    /// <summary>
    /// Returns a cached thumbnail or invokes the loader on a miss.
    /// Callers must pass distinct source paths for payload-specific variants.
    /// </summary>
    public T GetOrLoad(string path, int height, Func<T> loader)
    {
        if (loader == null) throw new ArgumentNullException(nameof(loader));
        if (TryGet(path, height, out var cached)) return cached;
        // The loader runs outside the lock, so two concurrent misses for one key can both load,
        // and the later Remember replaces the earlier entry; a null result is returned but not
        // cached.
        var loaded = loader();
        if (loaded != null) Remember(path, height, loaded);
        return loaded;
    }

    public void Remember(string path, int height, T thumbnail)
    {
        if (thumbnail == null) throw new ArgumentNullException(nameof(thumbnail));
        lock (_gate)
        {
            // Storing an existing key replaces its entry with a fresh stamp. Example: a cache with
            // limit 2 holds stamps 1 and 2, a new key gets stamp 3, the overflow is 1 and the
            // entry with stamp 1 is removed.
            _items[new ThumbnailKey(path, height)] = new Entry(thumbnail, ++_accessOrder);
            var overflow = _items.Count - _maxSize;
            if (overflow <= 0) return;
            // The keys are copied to an array before removal so the dictionary is not changed
            // while the query enumerates it.
            foreach (var key in _items.OrderBy(pair => pair.Value.LastAccessOrder)
                    .Take(overflow)
                    .Select(pair => pair.Key)
                    .ToArray())
            {
                _items.Remove(key);
            }
        }
    }

    public void Remove(string path, int? height = null)
    {
        lock (_gate)
        {
            if (height.HasValue)
            {
                _items.Remove(new ThumbnailKey(path, height.Value));
                return;
            }
            // Without a height, every cached height for this exact ordinal path is removed.
            foreach (var key in _items.Keys
                .Where(key => string.Equals(key.Path, path, StringComparison.Ordinal))
                .ToArray())
            {
                _items.Remove(key);
            }
        }
    }

    public void Clear()
    {
        lock (_gate) _items.Clear();
    }

    private sealed class Entry
    {
        public Entry(T value, long lastAccessOrder)
        {
            Value = value;
            LastAccessOrder = lastAccessOrder;
        }

        public T Value { get; }
        public long LastAccessOrder { get; set; }
    }

    private readonly struct ThumbnailKey : IEquatable<ThumbnailKey>
    {
        public ThumbnailKey(string path, int height)
        {
            Path = path;
            Height = height;
        }

        public string Path { get; }
        public int Height { get; }

        public bool Equals(ThumbnailKey other)
            => Height == other.Height &&
               string.Equals(Path, other.Path, StringComparison.Ordinal);

        public override bool Equals(object? obj)
            => obj is ThumbnailKey key && Equals(key);

        /// <summary>
        /// A null path throws here, because the ordinal comparer's hash rejects null.
        /// </summary>
        public override int GetHashCode()
            => StringComparer.Ordinal.GetHashCode(Path) * 397 ^ Height;
    }
}
