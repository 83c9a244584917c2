using Remoting;

namespace Seldevel.Licensing
{
    /// <summary>
    /// Values are implicit from declaration order, None = 0 through Trial = 3. Inserting a member
    /// shifts every later value.
    /// </summary>
    [Contract(1)]
    public enum EntitlementSource
    {
        /// <summary>
        /// No access
        /// </summary>
        None,
        /// <summary>
        /// Access is via a bundle purchase
        /// </summary>
        Bundle,
        /// <summary>
        /// Access is via an entitlement license key
        /// </summary>
        KeyCode,
        /// <summary>
        /// User is in a trial and has access through a trial
        /// </summary>
        Trial,
    }
}
