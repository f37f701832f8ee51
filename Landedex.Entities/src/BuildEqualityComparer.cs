/*
 * Compares builds only by BuildId, so separately loaded instances of the same build count as one
 * in sets, dictionaries or Distinct.
 */
using System.Collections.Generic;

namespace Landedex.Entities
{
    public class BuildEqualityComparer : IEqualityComparer<Build>
    {
        public bool Equals(Build x, Build y)
        {
            // Two nulls are equal, and a single null is unequal to any build. Two unsaved builds
            // that both still have BuildId 0 compare as equal.
            if (x is null && y is null)
            {
                return true;
            }
            return x is not null && y is not null && x.BuildId == y.BuildId;
        }

        /// <summary>
        /// obj must not be null, since its BuildId is read directly.
        /// </summary>
        public int GetHashCode(Build obj)
        {
            return obj.BuildId.GetHashCode();
        }
    }
}
