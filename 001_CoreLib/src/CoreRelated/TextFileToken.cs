/*
 * Delegate type for handlers that receive ITraceEventArgs.
 */
namespace CoreLib
{
    #region Using Directives

    using Seldevel.Model;

    #endregion

    public delegate void TextFileToken(ITraceEventArgs args);
}
