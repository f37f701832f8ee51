using System;
using System.Collections.Generic;

namespace Landedex.Utilities
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Consecutive pieces of at most <paramref name="size"/> items: 25 items by 10 give 10, 10, 5.
        /// </summary>
        public static IEnumerable<T[]> Split<T>(T[] array, int size)
        {
            for (int i = 0; i < array.Length; i += size)
            {
                var piece = new T[Math.Min(size, array.Length - i)];
                Array.Copy(array, i, piece, 0, piece.Length);
                yield return piece;
            }
        }
    }
}
