namespace CoreLib
{
    internal sealed class StreamFactory {
        internal static MetaUI.ScriptException propStoreLength;
    }
}
