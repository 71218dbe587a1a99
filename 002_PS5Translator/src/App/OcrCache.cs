/*
 * Caches OCR text per frame hash, with both a capacity limit and a time limit. A dictionary maps
 * each hash to a node in a linked list ordered most recently used first. TryGet and Put move
 * touched nodes to the front, and Put evicts from the tail when full; expired entries are dropped
 * only when TryGet finds them. Every member that touches the list or dictionary locks one shared
 * object, so the two structures stay in step across threads. ComputeSignature is a separate static
 * step that turns a BGRA frame into the hash used as key.
 */
using PronounGuides;

namespace App
{
    public sealed class OcrCache
    {
        /// <summary>
        /// Used as the lifetime when the constructor gets no softReuseTtl: an entry written at time
        /// t is readable until just before t + 1.5 s.
        /// </summary>
        public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMilliseconds(1500);

        private readonly int _capacity;
        private readonly TimeSpan _softReuseTtl;
        private readonly object _syncRoot = new();
        private readonly LinkedList<CacheEntry> _lru = new();
        /// <summary>
        /// Each value is the list node for the same key, so a hit or update can move the entry
        /// without searching the list.
        /// </summary>
        private readonly Dictionary<UInt128, LinkedListNode<CacheEntry>> _items;

        /// <summary>
        /// Zero or negative capacity throws. The dictionary is presized to capacity, and Put never
        /// lets the count exceed it.
        /// </summary>
        public OcrCache(int capacity = 128, TimeSpan? softReuseTtl = null)
        {
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            _capacity = capacity;
            _softReuseTtl = softReuseTtl ?? DefaultLifetime;
            _items = new Dictionary<UInt128, LinkedListNode<CacheEntry>>(capacity);
        }

        public int Count
        {
            get
            {
                lock (_syncRoot)
                {
                    return _items.Count;
                }
            }
        }

        /// <summary>
        /// The fourth parameter is used as the byte distance between row starts. Zero or less falls
        /// back to width * 4, a packed 4-byte BGRA row.
        /// </summary>
        public static ImageSignature ComputeSignature(
            ReadOnlySpan<byte> bgraData,
            int width,
            int height,
            int bytesPerPixel = 0)
        {
            int resolvedBytesPerPixel;

            resolvedBytesPerPixel = bytesPerPixel > 0 ? bytesPerPixel : width * 4;
            // Frames one pixel wide or tall skip both the size check and fingerprinting and get a
            // signature with the default hash.
            if (width <= 1 || height <= 1)
            {
                return ImageSignature.Create(0, width, height);
            }

            // The last row needs only width * 4 bytes, not a full row stride. For width 100,
            // height 50 and no stride given, 49 * 400 + 400 = 20000 bytes are required.
            if (bgraData.Length < (height - 1) * resolvedBytesPerPixel + width * 4)
            {
                throw new ArgumentException("Frame buffer smaller than dimensions.", nameof(bgraData));
            }

            // A false result from TryBuildProfile becomes an exception, so callers get either a
            // signature or an exception, never a partial result.
            if (!KeyMaterialSource.TryBuildProfile(bgraData, width, height, resolvedBytesPerPixel, out ImageSignature snapshot))
            {
                throw new InvalidOperationException("Could not build frame fingerprint.");
            }

            return snapshot;
        }

        /// <summary>
        /// Returns true on a live hit even when the stored text is null, so the return value, not
        /// ocrText, tells a hit from a miss. When nowUtc is null, the current UTC time is used.
        /// </summary>
        public bool TryGet(
            UInt128 hash,
            out string? ocrText,
            DateTimeOffset? nowUtc = null)
        {
            LinkedListNode<CacheEntry>? node;
            bool hit;
            DateTimeOffset utcNow;
            DateTimeOffset? utcNowParam = nowUtc;

            utcNow = utcNowParam ?? DateTimeOffset.UtcNow;
            lock (_syncRoot)
            {
                ocrText = null;
                hit = false;
                if (_items.TryGetValue(hash, out node))
                {
                    // The comparison is strict, so a lookup exactly at ExpiresAtUtc is already a
                    // miss.
                    if (utcNow < node.Value.ExpiresAtUtc)
                    {
                        {
                            // Moving the node to the head marks it most recently used and keeps it
                            // away from the eviction end.
                            _lru.Remove(node);
                            _lru.AddFirst(node);
                            ocrText = node.Value.OcrText;
                            hit = true;
                        }
                    }
                    else
                    {
                        // An expired entry is deleted here on lookup. Expired entries that are
                        // never looked up again stay until they are evicted or cleared.
                        _lru.Remove(node);
                        _items.Remove(hash);
                    }
                }
            }

            return hit;
        }

        public void Put(
            UInt128 hash,
            string? ocrText,
            DateTimeOffset? nowUtc = null)
        {
            DateTimeOffset now;
            DateTimeOffset? utcNowParam = nowUtc;

            // The value kept per entry is the expiry time, not the write time: now plus the soft
            // reuse lifetime.
            now = (utcNowParam ?? DateTimeOffset.UtcNow) + _softReuseTtl;
            lock (_syncRoot)
            {
                // Rewriting an existing key replaces its text, restarts its lifetime and moves it
                // to the front, without any eviction.
                if (_items.TryGetValue(hash, out LinkedListNode<CacheEntry>? existing))
                {
                    _lru.Remove(existing);
                    _lru.AddFirst(existing);
                    existing.Value = new CacheEntry(hash, ocrText, now);
                }
                else
                {
                    // Eviction happens only when a new key arrives at full capacity. It removes
                    // the tail, the least recently used entry, even if that entry is still live.
                    if (_items.Count >= _capacity && _lru.Last is { } last)
                    {
                        _lru.RemoveLast();
                        _ = _items.Remove(last.Value.Key);
                    }

                    LinkedListNode<CacheEntry> node = new(new CacheEntry(hash, ocrText, now));
                    _lru.AddFirst(node);
                    _items[hash] = node;
                }
            }
        }

        public void Clear()
        {
            lock (_syncRoot)
            {
                _items.Clear();
                _lru.Clear();
            }
        }

        /// <summary>
        /// Each entry keeps its own key so that an entry reached from the list tail can be removed
        /// from the dictionary too.
        /// </summary>
        private sealed record CacheEntry
        {
            private CacheEntry(CacheEntry original)
            {
                Key = original.Key;
                OcrText = original.OcrText;
                ExpiresAtUtc = original.ExpiresAtUtc;
            }

            public CacheEntry(UInt128 Key, string? OcrText, DateTimeOffset ExpiresAtUtc)
            {
                this.Key = Key;
                this.OcrText = OcrText;
                this.ExpiresAtUtc = ExpiresAtUtc;
            }

            public UInt128 Key { get; init; }
            public string? OcrText { get; init; }
            public DateTimeOffset ExpiresAtUtc { get; init; }

            public void Deconstruct(out UInt128 Key, out string? OcrText, out DateTimeOffset ExpiresAtUtc)
            {
                Key = this.Key;
                OcrText = this.OcrText;
                ExpiresAtUtc = this.ExpiresAtUtc;
            }
        }
    }
}
