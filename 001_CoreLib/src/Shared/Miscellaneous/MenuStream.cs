/*
 * Gives dataflow sources a non-blocking drain of every item currently buffered.
 */
using System.Collections.Generic;
using System.Threading.Tasks.Dataflow;

namespace CoreLib
{
    internal static class MenuStream
    {
        public static bool JoinDisk<T>(this IReceivableSourceBlock<T> source, out IList<T> items)
        {
            var received = new List<T>();
            var item = default(T);

            while (source.TryReceive(out item))
                received.Add(item);

            items = received;
            // With nothing buffered, items is an empty list rather than null, and the result is
            // false.
            return items.Count > 0;
        }
    }
}
