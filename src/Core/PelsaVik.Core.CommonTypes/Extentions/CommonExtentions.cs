using System.Collections.Generic;
using System.Linq;

namespace PelsaVik.Core.CommonTypes.Extentions
{
    public static class CommonExtentions
    {
        /// <summary>
        /// True if the sequence (a list or a string) is null or has no items
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        public static bool IsNotNull(this object value)
        {
            return value != null;
        }
    }
}
