/*
 * Subscription states with explicit values 0 to 4; Terminated is the default 0.
 */
using Remoting;

namespace Seldevel.Licensing
{
    [Contract(1)]
    public enum SubscriptionStatus
    {
        Terminated = 0,

        Active = 1,

        Cancelled = 2,

        Failed = 3,

        ExpiredNoServer  =4
    }
}
