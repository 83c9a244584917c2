/*
 * Delegate type taking one string; the ServerDictionary.RemoveAspect event uses it.
 */
namespace CoreLib
{
    public delegate void SymbolConverter(string message);
}
