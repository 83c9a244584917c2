/*
 * Holds one internal static Jint JavaScriptException field, null until assigned.
 */
namespace CoreLib
{
    internal sealed class StreamFactory {
        internal static Jint.Runtime.JavaScriptException propStoreLength;
    }
}
