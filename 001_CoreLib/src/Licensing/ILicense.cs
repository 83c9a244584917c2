/*
 * Describes a disposable license: where access comes from, the entitled, attempted and effective
 * LicenseStatusMode, trial counts and dates, maintenance, subscription and overuse state, and
 * messages and debug lines for the user. Every settable member except CloudConnectEnabled carries
 * a Member order number. Read-only members such as IsOK, Registered, Entitled, IssueDate and
 * ExpirationDate carry none. Apply, ContinueOveruse, RefreshFromServer and LockLicense act on the
 * license, and HasServerFlag and ServerValue look up entries by a string name.
 */
using CoreLib;
using Remoting;
using System;
using System.Collections.Generic;
using Seldevel.ExceptionManagement;


namespace Seldevel.Licensing
{
    [Contract(1)]
    public interface ILicense : IDisposable
    {
        /// <summary>
        /// ID has order 13 even though it is declared first; the numbers on this interface run from
        /// 1 to 40 out of declaration order and skip 6, 8, 9 and 10.
        /// </summary>
        [Member(order: 13)]
        string ID { get; set; }

        bool IsOK { get; }

        [Member(order: 1)]
        EntitlementSource Source { get; set; }

        bool Registered { get; }

        bool Entitled { get; }

        /// <summary>
        /// EntitledMode (2), AttemptedMode (3) and EffectiveMode (4) are kept apart; Apply and
        /// ILicenseService.ApplyLicense both take the effective mode as an argument.
        /// </summary>
        [Member(order: 2)]
        LicenseStatusMode EntitledMode { get; set; }

        [Member(order: 4)]
        LicenseStatusMode EffectiveMode { get; set; }

        [Member(order: 3)]
        LicenseStatusMode AttemptedMode { get; set; }

        [Member(order: 17)]
        int TrialDaysRemaining { get; set; }

        [Member(order: 18)]
        int DaysRunInTrial { get; set; }

        [Member(order: 19)]
        DateTime TrialExpirationDate { get; set; }

        ExceptionBundle ExceptionBundle { get; }

        [Member(order: 27)]
        bool Applied { get; set; }

        [Member(order: 14)]
        bool ServerCheckPending { get; set; }

        /// <summary>
        /// AllowedModes is a List, so its contents can change without the setter being called.
        /// </summary>
        [Member(order: 15)]
        System.Collections.Generic.List<LicenseStatusMode>  AllowedModes { get; set; }

        [Member(order: 5)]
        bool ActiveTrial { get; set; }

        [Member(order: 16)]
        bool TrialExpired { get; set; }

        [Member(order: 20)]
        int TrialRunCount { get; set; }

        [Member(order: 21)]
        DateTime InstallDate { get; set; }

        [Member(order: 28)]
        int LicenseCount { get; set; }

        string LicenseCountString { get; }

        [Member(order: 12)]
        string LicenseKeyCode { get; set; }

        [Member(order: 7)]
        DateTime MaintenanceGoodThrough { get; set; }

        [Member(order: 25)]
        string MachineID { get; set; }

        [Member(order: 26)]
        string ProgramVersion { get; set; }

        DateTime IssueDate { get; }

        DateTime ExpirationDate { get; }

        /// <summary>
        /// StopDate is nullable, so a license can hold no stop date, unlike the non-nullable
        /// IssueDate and ExpirationDate.
        /// </summary>
        [Member(order: 30)]
        DateTime? StopDate { get; set; }

        [Member(order: 34)]
        bool CanContinueOveruse { get; set; }

        [Member(order: 40)]
        string OveruseOverrideKey { get; set; }

        [Member(order: 33)]
        string OveruseMessage { get; set; }

        [Member(order: 11)]
        InvalidReason InvalidReason { get; set; }

        [Member(order: 35)]
        string MaintenanceMessage { get; set; }

        [Member(order: 36)]
        string MessageForUser { get; set; }

        [Member(order: 37)]
        string MaintenanceURL { get; set; }

        [Member(order: 22)]
        string Username { get; set; }

        [Member(order: 29)]
        string Email { get; set; }

        [Member(order: 24)]
        DateTime BuildDate { get; set; }

        bool SimulatorEnabled { get; }

        [Member(order: 32)]
        bool IsSubscription { get; set; }

        [Member(order: 23)]
        SubscriptionStatus SubscriptionStatus { get; set; }

        [Member(order: 38)]
        DateTime SubscriptionRenewalDate { get; set; }

        [Member(order: 39)]
        bool SubscriptionNeedsServerCheck { get; set; }

        /// <summary>
        /// CloudConnectEnabled is the only settable member without an order number, and the
        /// interface does not tie it to IsCloudConnectEnabled.
        /// </summary>
        bool CloudConnectEnabled { get; set; }

        void Apply(LicenseStatusMode effectiveMode);
        void ContinueOveruse();
        void RefreshFromServer();
        bool HasServerFlag(string FlagName);
        string ServerValue(string ParamName);

        [Member(order: 31)]
        string[] DebugInfo { get; set; }

        void LockLicense();

        bool IsFreeMode();
        bool IsStdMode();
        bool IsProMode();
        bool IsCloudConnectEnabled();
        bool IsMaintenanceActive();
    }
}
