using System;
using System.IO;
using System.Text;

namespace CoreLib
{
    // The .pp2 encodings shared by the writer (ActivatorInvoker) and the reader (OutlineFactory).
    internal sealed class ActivitySet
    {
        internal sealed class StubSerializer
        {
            // The latency code of a sample the host took no part in (MenuFactory.activeData).
            internal const short sessionCache = -2;
        }

        // The special latencies, coded as -1, -2, ... in the order of this list.
        static readonly float[] codes = { MenuFactory.NotSet, MenuFactory.activeData, MenuFactory.firstContainer, MenuFactory.sessionCache, MenuFactory.childUri };

        // A string: its UTF-8 byte count (Int32), then the bytes.
        internal static string Allocate(BinaryReader propStoreLength)
        {
            int length = propStoreLength.ReadInt32();
            return Encoding.UTF8.GetString(propStoreLength.ReadBytes(length));
        }

        internal static void OrderStub(BinaryWriter propStoreLength, string activeData)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(activeData ?? string.Empty);
            propStoreLength.Write(bytes.Length);
            propStoreLength.Write(bytes);
        }

        // A time: an OLE Automation date of the wall-clock time at the saver's UTC offset, the offset the
        // file carries in minutes (FileConverter.TimeOffset).
        internal static double RemoveAspect(DateTime propStoreLength)
        {
            return propStoreLength.ToUniversalTime().Add(TimeZoneInfo.Local.GetUtcOffset(DateTime.Now)).ToOADate();
        }

        internal static DateTime JoinDisk(double propStoreLength, int activeData)
        {
            return DateTime.SpecifyKind(DateTime.FromOADate(propStoreLength).AddMinutes(-activeData), DateTimeKind.Utc);
        }

        // A latency: whole milliseconds; the special latencies as negative codes.
        internal static short SelectDockingPane(float propStoreLength)
        {
            int index = Array.IndexOf(codes, propStoreLength);
            if (index >= 0)
            {
                return (short)(-1 - index);
            }
            return (short)Math.Min(Math.Round(propStoreLength), short.MaxValue);
        }

        internal static float UpdateFunction(short propStoreLength)
        {
            if (propStoreLength < 0 && propStoreLength >= -codes.Length)
            {
                return codes[-1 - propStoreLength];
            }
            return propStoreLength;
        }
    }
}
