/*
 * Delegate type for handlers that receive a single ILicense argument.
 */
namespace CoreLib
{
    #region Using Directives

    using Seldevel.Licensing;

    #endregion

    public delegate void VectorSet(ILicense license);
}
