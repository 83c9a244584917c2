/*
 * Two choices, None or File; None is zero and so the default.
 */
namespace CoreLib
{
    public enum TextFileDictionary
    {
        None,
        File
    }
}
