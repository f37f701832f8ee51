using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace Landedex
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Items of a list separated by commas, semicolons or new lines, trimmed, empty ones left out.
        /// </summary>
        public static IEnumerable<string> SplitList(this string list)
        {
            return (list ?? "").Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>
        /// Consecutive groups of at most <paramref name="size"/> items, read lazily.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size)
        {
            var batch = new List<T>(size);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    batch = new List<T>(size);
                }
            }
            if (batch.Count > 0)
                yield return batch;
        }

        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }

        public static SecureString ToSecureString(this string value)
        {
            var secure = new SecureString();
            foreach (char c in value)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }
}
