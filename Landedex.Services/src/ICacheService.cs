/*
 * Contract for a key-value cache that holds plain values, chunked strings, counters, lists,
 * hashes, sets, distributed locks, publish/subscribe channels and script evaluation. Most
 * operations come as a synchronous and an Async pair that take the same key. The surface follows
 * Redis commands such as append, push, trim and hash increment, and the list-push remarks point to
 * ServiceStack.Redis.
 */
namespace Landedex.Services;

public interface ICacheService
{
    bool Exists(string key);
    Task<bool> ExistsAsync(string key);
    void Expire(string key, TimeSpan expiry);
    Task ExpireAsync(string key, TimeSpan expiry);
    string GetString(string key);
    Task<string> GetStringAsync(string key);
    T GetObject<T>(string key);
    Task<T> GetObjectAsync<T>(string key);
    IList<T> GetObjects<T>(IEnumerable<string> keys);
    Task<IList<T>> GetObjectsAsync<T>(IEnumerable<string> keys);
    void Add(string key, object value, TimeSpan? timeout = null);
    Task AddAsync(string key, object value, TimeSpan? timeout = null);
    /// <summary>
    /// Values written with AddChunked or AddChunkedAsync are read back through GetChunked or
    /// GetChunkedAsync below, not through GetString.
    /// </summary>
    long AddChunked(string key, string value, TimeSpan? timeout = null);
    Task<long> AddChunkedAsync(string key, string value, TimeSpan? timeout = null);
    string GetChunked(string key);
    Task<string> GetChunkedAsync(string key);

    /// <summary>Appends a value to the end of a current string or creates a new one.</summary>
    /// <returns>The buffer length after the append operation.</returns>
    long Append(string key, string value);
    Task<long> IncrementAsync(string key, long value);
    Task<long> DecrementAsync(string key, long value);
    Task<long> ListAddAsync(string key, params object[] values);
    /// <summary>Insert the specified values at the tail of the list</summary>
    /// <remarks>Stolen from <see cref="ServiceStack.Redis.RedisNativeClient"/></remarks>
    long ListRightPush(string key, params string[] values);

    /// <summary>Insert the specified value at the tail of the list</summary>
    /// <remarks>Stolen from <see cref="ServiceStack.Redis.RedisNativeClient"/></remarks>
    Task<long> ListRightPushAsync(string key, params string[] values);

    IList<T> ListGet<T>(string key);
    /// <summary>
    /// The batchSize overloads add a batch size to ListGet, and the non-generic overload returns
    /// raw strings instead of typed T items.
    /// </summary>
    IList<T> ListGet<T>(string key, int batchSize);
    IList<string> ListGet(string key, int batchSize);
    void ListTrim(string key, long start, long stop);
    IList<T> ListRange<T>(string key, long start, long stop);
    IList<string> ListRange(string key, long start, long stop);
    Task<string> ListLeftPopAsync(string key);
    long ListLength(string key);

    /// <summary>
    /// Hash counters come in int and long forms, each read back through its matching getter. value
    /// defaults to 1, so a call without an amount adds one.
    /// </summary>
    Task<int> HashIncrementAsync(string key, string hashField, int value = 1);
    /// <summary>
    /// Takes any number of hash fields through params and returns an int array for them.
    /// </summary>
    int[] HashGetCounters(string key, params string[] hashFields);
    Task<int[]> HashGetCountersAsync(string key, params string[] hashFields);
    Task<int> HashGetCounterAsync(string key, string hashField);
    Task<long> HashIncrementLongAsync(string key, string hashField, long value = 1);
    Task<long> HashGetCounterLongAsync(string key, string hashField);

    IList<T> GetHashValues<T>(string key);
    Task<IList<T>> GetHashValuesAsync<T>(string key);
    T HashGet<T>(string key, string fieldName);
    Task<T> HashGetAsync<T>(string key, string fieldName);
    IList<CacheHashEntry<T>> GetHashEntries<T>(string key);
    Task<IList<CacheHashEntry<string>>> HashGetStringEntriesAsync(string key);

    void HashAdd(string key, string hashField, object value);
    Task HashAddAsync(string key, string hashField, object value);
    void HashAdd(string key, IEnumerable<CacheHashEntry> hashEntries);
    Task HashAddAsync(string key, IEnumerable<CacheHashEntry> hashEntries);
    Task HashAddStringAsync(string key, string hashField, string value);
    Task HashAddStringsAsync(string key, IEnumerable<CacheHashEntry<string>> hashEntries);
    IList<string> GetHashFields(string key);

    void HashRemove(string key, string fieldName);
    Task HashRemoveAsync(string key, string fieldName);
    void HashRemove(string key, string[] fieldNames);
    long SetAdd(string key, params string[] values);
    Task<long> SetAddAsync(string key, params string[] values);

    IEnumerable<string> SetGetValues(string key);
    Task<IEnumerable<string>> SetGetValuesAsync(string key);

    Task<bool> SetContainsAsync(string key, string value);

    void Remove(string key);
    Task RemoveAsync(string key);
    void Remove(IEnumerable<string> keys);
    Task RemoveAsync(IEnumerable<string> keys);

    /// <summary>
    /// Each lock takes a mutex name and the action to run under it, as a Func returning a Task for
    /// the async form or as a plain Action.
    /// </summary>
    Task RunWithDistributedLockAsync(string mutexName, Func<Task> action);
    void RunWithDistributedLock(string mutexName, Action action);

    /// <summary>
    /// Subscribers get each channel message as a string through handler, and PublishChannel sends a
    /// string message to the named channel.
    /// </summary>
    void SubscribeChannel(string channelName, Action<string> handler);
    Task SubscribeChannelAsync(string channelName, Action<string> handler);
    void PublishChannel(string channelName, string message);
    Task PublishChannelAsync(string channelName, string message);

    /// <summary>
    /// Keys and values are passed as separate arrays, which matches the KEYS and ARGV split in
    /// Redis scripting.
    /// </summary>
    Task<object> ScriptEvaluateAsync(string script, string[] keys, object[] values);
}
