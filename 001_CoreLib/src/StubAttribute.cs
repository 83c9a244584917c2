/*
 * Holds one internal static Jint JsValue field shared across the whole assembly.
 */
namespace CoreLib
{
    internal sealed class StubAttribute {
        internal static Jint.Native.JsValue propStoreLength;
    }
}
