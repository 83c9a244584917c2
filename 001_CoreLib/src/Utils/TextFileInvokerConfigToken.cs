using System.Collections.Generic;

namespace Utils
{
    /// <summary>Walks a list from its last item to its first (newest first for time-ordered lists).</summary>
    public static class TextFileInvokerConfigToken
    {
        public static IEnumerable<T> JoinDisk<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                yield return list[i];
        }
    }
}
