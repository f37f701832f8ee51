/*
 * Keeps an in-process key/value store behind the ICacheService methods, holding plain values,
 * hashes (Dictionary<string, object>), lists (List<object>) and sets (SortedSet<string>) as
 * CacheItem entries in one dictionary guarded by a single lock. Writes with a timeout record an
 * expiry on the item and enqueue an EvictionItem. A background loop started by the constructor
 * wakes each second and drops items whose expiry has passed and still matches the queued time.
 * Async methods run the synchronous code inline and return completed tasks. Named semaphores
 * shared by all instances serve as locks, and a channel table dispatches published messages to
 * subscribed handlers on the thread pool.
 */
using Landedex.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Landedex.Services
{
    public class MemoryCacheService : ICacheService
    {
        /// <summary>
        /// Wraps a stored value with its optional expiry. A null ExpiresAt means no timeout is
        /// pending, and the eviction loop only removes an item whose ExpiresAt equals the time on
        /// the queued entry.
        /// </summary>
        public class CacheItem
        {
            public CacheItem(object value)
            {
                this.Value = value;
            }

            public object Value { get; set; }

            public DateTime? ExpiresAt { get; set; }
        }

        /// <summary>
        /// Queued record of one expiry request: which key, and when. CompareTo orders by ExpiresAt
        /// alone, so an entry due earlier compares as smaller, and two entries for different keys
        /// with the same time compare as equal.
        /// </summary>
        public class EvictionItem : IComparable<EvictionItem>
        {
            public string Key { get; set; }
            public DateTime ExpiresAt { get; set; }

            public int CompareTo(EvictionItem other)
            {
                if (ExpiresAt < other.ExpiresAt)
                    return -1;

                if (ExpiresAt > other.ExpiresAt)
                    return 1;

                return 0;
            }

            public override string ToString()
            {
                return $"({Key}: {ExpiresAt})";
            }
        }

        private ILogger<MemoryCacheService> _logger;

        /// <summary>
        /// Guards _cache, _pubSubChannels and the queue writes made through AddEvictionItem. The
        /// read and write methods all take it, and Monitor locks are reentrant, so helpers such as
        /// Remove can be called while it is already held.
        /// </summary>
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Maps each key to its CacheItem; the kind of Value (plain object, hash, list or set) is
        /// decided by whichever method first creates the key.
        /// </summary>
        private readonly Dictionary<string, CacheItem> _cache = new Dictionary<string, CacheItem>();
        /// <summary>
        /// Holds one EvictionItem per timed write or Expire call; entries for keys that were
        /// rewritten or removed stay queued until their time comes and are then discarded by the
        /// loop.
        /// </summary>
        private readonly PriorityQueue<EvictionItem> _evictionQueue = new PriorityQueue<EvictionItem>();

        /// <summary>
        /// Maps a channel name to the handlers subscribed to it, in subscription order.
        /// </summary>
        private readonly Dictionary<string, List<Action<string>>> _pubSubChannels = new Dictionary<string, List<Action<string>>>();
        /// <summary>
        /// Static, so the semaphores are shared by every MemoryCacheService instance in the
        /// process; one SemaphoreSlim is created per mutex name, and entries are never removed
        /// here.
        /// </summary>
        private static ConcurrentDictionary<string, SemaphoreSlim> _lockSemaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

        public MemoryCacheService(ILogger<MemoryCacheService> logger)
        {
            _logger = logger;

            // The eviction loop is started without awaiting: it logs and makes its first scan
            // synchronously, then continues in the background after its first await and never
            // returns, so the constructor finishes right away.
            RemoveEvictedItems();
        }

        public void Add(string key, object value, TimeSpan? timeout = null)
        {
            lock (_cacheLock)
            {
                // A new CacheItem replaces any earlier one, so writing a key with no timeout
                // clears its ExpiresAt and any queued expiry for it stops matching.
                // AddEvictionItem returns the same DateTime it queues, so the item and its queue
                // entry compare equal later.
                _cache[key] = new CacheItem(value);
                _cache[key].ExpiresAt = AddEvictionItem(key, timeout);
            }
        }

        public Task AddAsync(string key, object value, TimeSpan? timeout = null)
        {
            Add(key, value, timeout);

            return Task.CompletedTask;
        }

        public long AddChunked(string key, string value, TimeSpan? timeout = null)
        {
            // The whole string is kept as one entry, and the method always returns 1.
            Add(key, value, timeout);

            return 1;
        }

        public Task<long> AddChunkedAsync(string key, string value, TimeSpan? timeout = null)
        {
            return Task.FromResult(AddChunked(key, value, timeout));
        }

        /// <summary>
        /// Builds the new string from the stored value's ToString plus the argument, so a
        /// non-string value is converted first: a stored 42L appended with "x" becomes "42x" and
        /// the method returns 3. A missing key starts from an empty string.
        /// </summary>
        public long Append(string key, string value)
        {
            lock (_cacheLock)
            {
                var stringBuilder = new StringBuilder();
                if (_cache.ContainsKey(key))
                {
                    stringBuilder.Append(_cache[key].Value.ToString());
                }

                stringBuilder.Append(value);

                _cache[key] = new CacheItem(stringBuilder.ToString());

                return stringBuilder.Length;
            }
        }

        /// <summary>
        /// Reads the same entry AddChunked wrote; a missing key gives null, and a non-string value
        /// throws InvalidCastException from the cast.
        /// </summary>
        public string GetChunked(string key)
        {
            lock (_cacheLock)
            {
                return _cache.ContainsKey(key) ? (string)_cache[key].Value : null;
            }
        }

        public Task<string> GetChunkedAsync(string key)
        {
            return Task.FromResult(GetChunked(key));
        }

        /// <summary>
        /// Convert.ToInt64 accepts boxed numbers and numeric strings, so a key holding "10"
        /// incremented by 5 ends as the long 15; a missing key starts from zero. The sum is stored
        /// back as a boxed long.
        /// </summary>
        public Task<long> IncrementAsync(string key, long value)
        {
            lock (_cacheLock)
            {
                long currentValue = 0;
                if (_cache.ContainsKey(key))
                {
                    currentValue = Convert.ToInt64(_cache[key].Value);
                }

                currentValue += value;

                _cache[key] = new CacheItem(currentValue);

                return Task.FromResult(currentValue);
            }
        }

        /// <summary>
        /// Negating value reuses the increment path, so decrementing 15 by 20 stores -5.
        /// </summary>
        public Task<long> DecrementAsync(string key, long value)
        {
            return IncrementAsync(key, -value);
        }

        /// <summary>
        /// Reports presence only; an item whose expiry has passed stays visible until the next
        /// one-second eviction pass removes it.
        /// </summary>
        public bool Exists(string key)
        {
            lock (_cacheLock)
            {
                return _cache.ContainsKey(key);
            }
        }

        public Task<bool> ExistsAsync(string key)
        {
            return Task.FromResult(Exists(key));
        }

        /// <summary>
        /// Only keys that already exist get an expiry. Each call queues another EvictionItem;
        /// earlier queued entries for the key no longer equal the new ExpiresAt, so the loop skips
        /// them and only the latest expiry takes effect.
        /// </summary>
        public void Expire(string key, TimeSpan expiry)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    _cache[key].ExpiresAt = AddEvictionItem(key, expiry);
                }
            }
        }

        public Task ExpireAsync(string key, TimeSpan expiry)
        {
            Expire(key, expiry);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The cast unboxes or downcasts the stored object, so for value types T must match the
        /// stored type exactly: a counter stored as long and read with T = int throws
        /// InvalidCastException. A missing key gives default(T).
        /// </summary>
        public T GetObject<T>(string key)
        {
            lock (_cacheLock)
            {
                return _cache.ContainsKey(key) ? (T)_cache[key].Value : default(T);
            }
        }

        public Task<T> GetObjectAsync<T>(string key)
        {
            return Task.FromResult(GetObject<T>(key));
        }

        /// <summary>
        /// Returns one element per key, in key order, with default(T) for each missing key; the
        /// keys sequence is enumerated inside the lock.
        /// </summary>
        public IList<T> GetObjects<T>(IEnumerable<string> keys)
        {
            var items = new List<T>();

            lock (_cacheLock)
            {
                foreach (var key in keys)
                {
                    items.Add(_cache.ContainsKey(key) ? (T)_cache[key].Value : default(T));
                }
            }

            return items;
        }

        public Task<IList<T>> GetObjectsAsync<T>(IEnumerable<string> keys)
        {
            return Task.FromResult(GetObjects<T>(keys));
        }

        public string GetString(string key)
        {
            lock (_cacheLock)
            {
                return _cache.ContainsKey(key) ? (string)_cache[key].Value : null;
            }
        }

        public Task<string> GetStringAsync(string key)
        {
            return Task.FromResult(GetString(key));
        }

        /// <summary>
        /// Removing a missing key does nothing. Queued eviction entries for the key remain and are
        /// discarded when they come due, since the key is gone or holds an item with a different
        /// expiry.
        /// </summary>
        public void Remove(string key)
        {
            lock (_cacheLock)
            {
                _cache.Remove(key);
            }
        }

        public Task RemoveAsync(string key)
        {
            this.Remove(key);

            return Task.CompletedTask;
        }

        public void Remove(IEnumerable<string> keys)
        {
            lock (_cacheLock)
            {
                foreach (var key in keys)
                {
                    _cache.Remove(key);
                }
            }
        }

        public Task RemoveAsync(IEnumerable<string> keys)
        {
            this.Remove(keys);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Each field value is cast to T, so every field must hold a value of that type; a missing
        /// key yields an empty list.
        /// </summary>
        public IList<CacheHashEntry<T>> GetHashEntries<T>(string key)
        {
            lock (_cacheLock)
            {
                var hashEntries = new List<CacheHashEntry<T>>();
                if (_cache.ContainsKey(key))
                {
                    var dictionary = (_cache[key].Value as Dictionary<string, object>);
                    foreach (var field in dictionary.Keys)
                    {
                        hashEntries.Add(new CacheHashEntry<T>() { FieldName = field, Value = (T)dictionary[field] });
                    }
                }

                return hashEntries;
            }
        }

        /// <summary>
        /// Copies the field names into a new list, so the caller can iterate it after the lock is
        /// released.
        /// </summary>
        public IList<string> GetHashFields(string key)
        {
            lock (_cacheLock)
            {
                var fields = new List<string>();
                if (_cache.ContainsKey(key))
                {
                    foreach (var field in (_cache[key].Value as Dictionary<string, object>).Keys)
                    {
                        fields.Add(field);
                    }
                }

                return fields;
            }
        }

        public IList<T> GetHashValues<T>(string key)
        {
            lock (_cacheLock)
            {
                var items = new List<T>();
                if (_cache.ContainsKey(key))
                {
                    foreach (var field in (_cache[key].Value as Dictionary<string, object>).Values)
                    {
                        items.Add((T)field);
                    }
                }

                return items;
            }
        }

        public Task<IList<T>> GetHashValuesAsync<T>(string key)
        {
            return Task.FromResult(GetHashValues<T>(key));
        }

        /// <summary>
        /// GetOrAddHash creates an empty hash entry when the key is missing; setting an existing
        /// field overwrites it.
        /// </summary>
        public void HashAdd(string key, string hashField, object value)
        {
            lock (_cacheLock)
            {
                var hash = GetOrAddHash(key);

                hash[hashField] = value;
            }
        }

        public Task HashAddAsync(string key, string hashField, object value)
        {
            HashAdd(key, hashField, value);

            return Task.CompletedTask;
        }

        public void HashAdd(string key, IEnumerable<CacheHashEntry> hashEntries)
        {
            lock (_cacheLock)
            {
                var hash = GetOrAddHash(key);
                foreach (var entry in hashEntries)
                {
                    hash[entry.FieldName] = entry.Value;
                }
            }
        }

        public Task HashAddAsync(string key, IEnumerable<CacheHashEntry> hashEntries)
        {
            HashAdd(key, hashEntries);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Same write as HashAdd, restricted to string values; the completed task is returned while
        /// the lock is still held, since all the work is done synchronously.
        /// </summary>
        public Task HashAddStringAsync(string key, string hashField, string value)
        {
            lock (_cacheLock)
            {
                var hash = GetOrAddHash(key);

                hash[hashField] = value;

                return Task.CompletedTask;
            }
        }

        public Task HashAddStringsAsync(string key, IEnumerable<CacheHashEntry<string>> hashEntries)
        {
            lock (_cacheLock)
            {
                var hash = GetOrAddHash(key);

                foreach (var entry in hashEntries)
                {
                    hash[entry.FieldName] = entry.Value;
                }

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// A missing key gives default(T), but a missing field on an existing key throws
        /// KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public T HashGet<T>(string key, string fieldName)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    var hash = _cache[key].Value as Dictionary<string, object>;
                    return (T)hash[fieldName];
                }

                return default(T);
            }
        }

        public Task<T> HashGetAsync<T>(string key, string fieldName)
        {
            return Task.FromResult(HashGet<T>(key, fieldName));
        }

        /// <summary>
        /// Narrows the long counter with Convert.ToInt32, which throws OverflowException when the
        /// stored value is outside the int range.
        /// </summary>
        public async Task<int> HashGetCounterAsync(string key, string hashField)
        {
            return Convert.ToInt32(await HashGetCounterLongAsync(key, hashField));
        }

        public Task<long> HashGetCounterLongAsync(string key, string hashField)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    var hash = _cache[key].Value as Dictionary<string, object>;
                    // A missing field counts as zero, and numeric values or numeric strings are
                    // converted to long.
                    return Task.FromResult(hash.ContainsKey(hashField) ? Convert.ToInt64(hash[hashField]) : 0L);
                }

                return Task.FromResult(0L);
            }
        }

        public int[] HashGetCounters(string key, params string[] hashFields)
        {
            lock (_cacheLock)
            {
                var result = new List<int>();
                // A missing key or field gives a zero for that field, so the result length
                // matches hashFields.
                if (_cache.ContainsKey(key))
                {
                    var hash = _cache[key].Value as Dictionary<string, object>;
                    foreach(var hashField in hashFields)
                    {
                        result.Add(hash.ContainsKey(hashField) ? Convert.ToInt32(hash[hashField]) : 0);
                    }
                }
                else
                {
                    result.AddRange(new int[hashFields.Length]);
                }

                return result.ToArray();
            }
        }

        public Task<int[]> HashGetCountersAsync(string key, params string[] hashFields)
        {
            return Task.FromResult(HashGetCounters(key, hashFields));
        }

        /// <summary>
        /// Every field value is turned into text with ToString, so a counter stored as 10L comes
        /// back as "10".
        /// </summary>
        public Task<IList<CacheHashEntry<string>>> HashGetStringEntriesAsync(string key)
        {
            lock (_cacheLock)
            {
                var hashEntries = new List<CacheHashEntry<string>>();
                if (_cache.ContainsKey(key))
                {
                    var dictionary = (_cache[key].Value as Dictionary<string, object>);
                    foreach (var field in dictionary.Keys)
                    {
                        hashEntries.Add(new CacheHashEntry<string>() { FieldName = field, Value = dictionary[field].ToString() });
                    }
                }

                return Task.FromResult((IList<CacheHashEntry<string>>) hashEntries);
            }
        }

        public async Task<int> HashIncrementAsync(string key, string hashField, int value = 1)
        {
            return Convert.ToInt32(await HashIncrementLongAsync(key, hashField, value));
        }

        public Task<long> HashIncrementLongAsync(string key, string hashField, long value = 1)
        {
            lock (_cacheLock)
            {
                var hash = GetOrAddHash(key);

                long currentValue = 0;
                if (hash.ContainsKey(hashField))
                {
                    // Parsing the field's ToString accepts both a stored long and a numeric
                    // string: a field holding "7" incremented by 3 becomes the long 10, while a
                    // non-numeric value throws FormatException.
                    currentValue = long.Parse(hash[hashField].ToString());
                }

                currentValue += value;

                // The field is stored as a boxed long, which HashGetCounterLongAsync reads back.
                hash[hashField] = currentValue;

                return Task.FromResult(currentValue);
            }
        }

        /// <summary>
        /// Deleting the last field also removes the whole key, so an empty hash is not left behind;
        /// the nested Remove re-enters the lock this thread already holds.
        /// </summary>
        public void HashRemove(string key, string fieldName)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    var hash = _cache[key].Value as Dictionary<string, object>;
                    hash.Remove(fieldName);

                    if (hash.Count == 0)
                    {
                        this.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Removes each listed field, ignoring names that are absent, then drops the key if the
        /// hash is left empty.
        /// </summary>
        public void HashRemove(string key, string[] fieldNames)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    var hash = _cache[key].Value as Dictionary<string, object>;

                    foreach (var fieldName in fieldNames)
                    {
                        hash.Remove(fieldName);
                    }

                    if (hash.Count == 0)
                    {
                        this.Remove(key);
                    }
                }
            }
        }

        public Task HashRemoveAsync(string key, string fieldName)
        {
            HashRemove(key, fieldName);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Callers must hold _cacheLock. An existing key is taken to hold a hash: if it holds
        /// another type, the as-cast returns null and the caller's next dictionary access throws
        /// NullReferenceException.
        /// </summary>
        private Dictionary<string, object> GetOrAddHash(string key)
        {
            Dictionary<string, object> hash = null;
            if (_cache.ContainsKey(key))
            {
                hash = _cache[key].Value as Dictionary<string, object>;
            }
            else
            {
                hash = new Dictionary<string, object>();
                _cache[key] = new CacheItem(hash);
            }

            return hash;
        }

        /// <summary>
        /// Appends the values at the end in argument order and returns the new length, so adding 2
        /// values to a 3-item list returns 5.
        /// </summary>
        public Task<long> ListAddAsync(string key, params object[] values)
        {
            lock (_cacheLock)
            {
                var list = GetOrAddList(key);

                foreach (var value in values)
                {
                    list.Add(value);
                }

                return Task.FromResult((long)list.Count);
            }
        }

        public IList<T> ListGet<T>(string key)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    // Casts each element to T into a new list, so the caller receives a copy that
                    // is not tied to the stored list.
                    return ((List<object>)_cache[key].Value).Select(o => (T)o).ToList();
                }

                return new List<T>();
            }
        }

        /// <summary>
        /// batchSize is not used; the whole list is returned in one call.
        /// </summary>
        public IList<T> ListGet<T>(string key, int batchSize)
        {
            return this.ListGet<T>(key);
        }

        public IList<string> ListGet(string key, int batchSize)
        {
            return this.ListGet<string>(key);
        }

        /// <summary>
        /// Takes from index 0: popping [a, b] returns "a" and leaves [b]; popping again returns "b"
        /// and deletes the key, because an emptied list is removed. The popped object is returned
        /// through ToString.
        /// </summary>
        public Task<string> ListLeftPopAsync(string key)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    var list = (List<object>)_cache[key].Value;

                    object value = null;
                    if (list.Count > 0)
                    {
                        value = list[0];
                        list.RemoveAt(0);
                    }

                    if (list.Count == 0)
                    {
                        this.Remove(key);
                    }

                    return Task.FromResult(value?.ToString());
                }

                return Task.FromResult<string>(null);
            }
        }

        public long ListLength(string key)
        {

            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    var list = (List<object>)_cache[key].Value;
                    return list.Count;
                }

                return 0;
            }
        }

        public IList<T> ListRange<T>(string key, long start, long stop)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    // GetRange takes stop - start elements beginning at start, so start 2 and stop
                    // 5 return the elements at indexes 2, 3 and 4; a range reaching outside the
                    // list makes GetRange throw.
                    return ((List<object>)_cache[key].Value).GetRange((int)start, (int)(stop - start)).Select(o => (T)o).ToList();
                }

                return new List<T>();
            }
        }

        public IList<string> ListRange(string key, long start, long stop)
        {
            return this.ListRange<string>(key, start, stop);
        }

        /// <summary>
        /// Appends the strings in argument order and returns the list's new length, sharing the
        /// storage that ListAddAsync and ListGet use.
        /// </summary>
        public long ListRightPush(string key, params string[] values)
        {
            lock (_cacheLock)
            {
                var list = GetOrAddList(key);

                foreach (var value in values)
                {
                    list.Add(value);
                }

                return list.Count;
            }
        }

        public Task<long> ListRightPushAsync(string key, params string[] values)
        {
            return Task.FromResult(ListRightPush(key, values));
        }

        /// <summary>
        /// Builds a new list from GetRange with the same start and stop - start count as ListRange
        /// and stores it only if it is non-empty; an empty range deletes the key. On a missing key
        /// GetOrAddList first adds an empty list, so start 0 and stop 0 leave no key behind.
        /// </summary>
        public void ListTrim(string key, long start, long stop)
        {
            lock (_cacheLock)
            {
                var list = GetOrAddList(key).GetRange((int)start, (int)(stop - start));

                if (list.Count > 0)
                {
                    _cache[key].Value = list;
                }
                else
                {
                    this.Remove(key);
                }
            }
        }

        /// <summary>
        /// Callers must hold _cacheLock. An existing key whose value is not a List&lt;object&gt;
        /// makes the as-cast return null for the caller.
        /// </summary>
        private List<object> GetOrAddList(string key)
        {
            List<object> list = null;
            if (_cache.ContainsKey(key))
            {
                list = _cache[key].Value as List<object>;
            }
            else
            {
                list = new List<object>();
                _cache[key] = new CacheItem(list);
            }

            return list;
        }

        /// <summary>
        /// Returns how many values were new: with {a} stored, adding a and b returns 1. SortedSet
        /// keeps the values ordered by the default string comparer, and that order is what
        /// SetGetValues enumerates.
        /// </summary>
        public long SetAdd(string key, params string[] values)
        {
            lock (_cacheLock)
            {
                long count = 0;

                SortedSet<string> set = null;
                if (_cache.ContainsKey(key))
                {
                    set = _cache[key].Value as SortedSet<string>;
                }
                else
                {
                    set = new SortedSet<string>();
                    _cache[key] = new CacheItem(set);
                }

                foreach (var value in values)
                {
                    if (set.Add(value))
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        public Task<long> SetAddAsync(string key, params string[] values)
        {
            return Task.FromResult(SetAdd(key, values));
        }

        /// <summary>
        /// Returns the stored SortedSet itself rather than a copy, so it is enumerated after
        /// _cacheLock is released and reflects later SetAdd calls.
        /// </summary>
        public IEnumerable<string> SetGetValues(string key)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    return _cache[key].Value as SortedSet<string>;
                }

                return Enumerable.Empty<string>();
            }
        }

        public Task<IEnumerable<string>> SetGetValuesAsync(string key)
        {
            return Task.FromResult(SetGetValues(key));
        }

        public Task<bool> SetContainsAsync(string key, string value)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(key))
                {
                    var set = _cache[key].Value as SortedSet<string>;

                    return Task.FromResult(set.Contains(value));
                }

                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// The lock is a SemaphoreSlim of count 1 per mutex name, so only callers in this process
        /// are serialized. The wait blocks the calling thread on .Result for up to 30 seconds; on
        /// timeout the action never runs and InvalidOperationException is thrown. Release in
        /// finally frees the name even when the action throws.
        /// </summary>
        public void RunWithDistributedLock(string mutexName, Action action)
        {
            Trace.TraceInformation("RunWithDistributedLock - start: {0}", mutexName);

            var lockSemaphore = _lockSemaphores.GetOrAdd(mutexName, key => new SemaphoreSlim(1));
            if (lockSemaphore.WaitAsync(30000).Result)
            {
                try
                {
                    Trace.TraceInformation("RunWithDistributedLock - lock acquired: {0}", mutexName);

                    action.Invoke();
                }
                finally
                {
                    lockSemaphore.Release();

                    Trace.TraceInformation("RunWithDistributedLock - end: {0}", mutexName);
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot acquire distributed mutex '" + mutexName + "' in 30 seconds.");
            }
        }

        /// <summary>
        /// Same rules as RunWithDistributedLock, but the wait and the action are awaited, so no
        /// thread is blocked and the semaphore is held until the action's task completes.
        /// </summary>
        public async Task RunWithDistributedLockAsync(string mutexName, Func<Task> action)
        {
            Trace.TraceInformation("RunWithDistributedLockAsync - start: {0}", mutexName);

            var lockSemaphore = _lockSemaphores.GetOrAdd(mutexName, key => new SemaphoreSlim(1));
            if (await lockSemaphore.WaitAsync(30000))
            {
                try
                {
                    Trace.TraceInformation("RunWithDistributedLockAsync - lock acquired: {0}", mutexName);

                    await action.Invoke();
                }
                finally
                {
                    lockSemaphore.Release();

                    Trace.TraceInformation("RunWithDistributedLockAsync - end: {0}", mutexName);
                }
            }
            else
            {
                throw new InvalidOperationException("Cannot acquire distributed mutex '" + mutexName + "' in 30 seconds.");
            }
        }

        /// <summary>
        /// Each handler is started as its own thread-pool task and not awaited, so handlers run
        /// after or alongside the return in no guaranteed order, and an exception in one reaches
        /// neither the publisher nor the other handlers. A channel with no subscribers drops the
        /// message.
        /// </summary>
        public void PublishChannel(string channelName, string message)
        {
            lock (_cacheLock)
            {
                if (_pubSubChannels.ContainsKey(channelName))
                {
                    foreach (var handler in _pubSubChannels[channelName])
                    {
                        Task.Factory.StartNew(() =>
                        {
                            handler(message);
                        });
                    }
                }
            }
        }

        public Task PublishChannelAsync(string channelName, string message)
        {
            PublishChannel(channelName, message);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Handlers are only ever added; subscribing the same delegate twice makes it receive each
        /// message twice.
        /// </summary>
        public void SubscribeChannel(string channelName, Action<string> handler)
        {
            lock (_cacheLock)
            {
                List<Action<string>> subscription = null;

                if (_pubSubChannels.ContainsKey(channelName))
                {
                    subscription = _pubSubChannels[channelName];
                }
                else
                {
                    subscription = new List<Action<string>>();
                    _pubSubChannels[channelName] = subscription;
                }

                subscription.Add(handler);
            }
        }

        public Task SubscribeChannelAsync(string channelName, Action<string> handler)
        {
            SubscribeChannel(channelName, handler);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Throws synchronously instead of returning a faulted task.
        /// </summary>
        public Task<object> ScriptEvaluateAsync(string script, string[] keys, object[] values)
        {
            throw new NotSupportedException("Script evaluation is not supported by the in-memory cache.");
        }

        /// <summary>
        /// Callers hold _cacheLock. A null timeout gives a null expiry and queues nothing, so the
        /// item never expires; a 5-minute timeout stores UTC now plus 5 minutes on both the queue
        /// entry and the returned value, which the eviction loop later compares.
        /// </summary>
        private DateTime? AddEvictionItem(string key, TimeSpan? timeout)
        {
            DateTime? expiresAt = null;
            if (timeout != null)
            {
                expiresAt = DateTime.UtcNow.Add(timeout.Value);
                _evictionQueue.Enqueue(new EvictionItem() { Key = key, ExpiresAt = expiresAt.Value });
            }

            return expiresAt;
        }

        /// <summary>
        /// Scans the queue head once a second: the inner loop dequeues while Peek returns an entry
        /// that is due, and removes the key only if its item still carries that exact ExpiresAt. A
        /// key rewritten or re-expired since then has a different or null expiry and survives.
        /// Because of the one-second wait, items can outlive their expiry by about a second.
        /// </summary>
        private async Task RemoveEvictedItems()
        {
            _logger.LogInformation("Started eviction loop.");

            while (true)
            {
                while (_evictionQueue.Count > 0 && _evictionQueue.Peek().ExpiresAt <= DateTime.UtcNow)
                {
                    lock (_cacheLock)
                    {
                        var evictionItem = _evictionQueue.Dequeue();

                        if (_cache.ContainsKey(evictionItem.Key))
                        {
                            // the condition ensures that we are not removing an item which is not yet expired, but is overriden by another item which have ExpiresAt non-null
                            if (_cache[evictionItem.Key].ExpiresAt == evictionItem.ExpiresAt)
                            {
                                _cache.Remove(evictionItem.Key);
                            }
                        }
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
    }
}
