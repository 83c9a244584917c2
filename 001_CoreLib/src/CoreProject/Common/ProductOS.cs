/*
 * Operating system choices; NotSpecified is value zero, so it is the default.
 */
namespace Seldevel.Common
{
    public enum ProductOS
    {
        NotSpecified,
        Windows,
        Mac,
        iOS,
        Android
    }
}
