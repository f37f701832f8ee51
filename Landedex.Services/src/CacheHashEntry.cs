/*
 * Pairs a hash field name with its value, held either untyped or as the generic type T.
 */
namespace Landedex.Services
{
    public class CacheHashEntry
    {
        public string FieldName { get; set; }
        public object Value { get; set; }
    }

    public class CacheHashEntry<T>
    {
        public string FieldName { get; set; }
        public T Value { get; set; }
    }
}
