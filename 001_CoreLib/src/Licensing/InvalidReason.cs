/*
 * Reasons a license can be invalid; None is the default value 0, and the key, signature, expiry,
 * entitlement, machine, version, product, trial, overuse and exception cases follow.
 */
using Remoting;

namespace Seldevel.Licensing
{
    [Contract(1)]
    public enum InvalidReason
    {
        None,
        KeyNotOK,
        InvalidSignature,
        BundleExpired,
        MaintenanceExpired,
        StopTimeExpired,
        SubscriptionExpired,
        EditionNotEntitled,
        MachineIDMismatch,
        VersionMismatch,
        KeyCodeMismatch,
        InvalidKeyString,
        ServerCheckRequired,
        KeyMaintenanceExpired,
        TempKeyExpired,
        WrongProduct,
        TrialExpired,
        Overuse,
        EffectiveModeNotEntitled,
        ExceptionOccured,
    }
}
