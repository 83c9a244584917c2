using System;
using System.Collections.Generic;
using CoreLib;
using Remoting;
using Seldevel.ExceptionManagement;

namespace Seldevel.Licensing
{
    /// <summary>
    /// The copy of a licence that travels in remote calls in place of an <see cref="AssistantFactory"/>:
    /// its contract values only; it cannot be applied or refreshed.
    /// </summary>
    [ConstructClass(ConstructType.DefaultConstructor)]
    public class RemoteLicense : ILicense
    {
        public string ID { get; set; }
        public EntitlementSource Source { get; set; }
        public LicenseStatusMode EntitledMode { get; set; }
        public LicenseStatusMode EffectiveMode { get; set; }
        public LicenseStatusMode AttemptedMode { get; set; }
        public int TrialDaysRemaining { get; set; }
        public int DaysRunInTrial { get; set; }
        public DateTime TrialExpirationDate { get; set; }
        public bool Applied { get; set; }
        public bool ServerCheckPending { get; set; }
        public List<LicenseStatusMode> AllowedModes { get; set; }
        public bool ActiveTrial { get; set; }
        public bool TrialExpired { get; set; }
        public int TrialRunCount { get; set; }
        public DateTime InstallDate { get; set; }
        public int LicenseCount { get; set; }
        public string LicenseKeyCode { get; set; }
        public DateTime MaintenanceGoodThrough { get; set; }
        public string MachineID { get; set; }
        public string ProgramVersion { get; set; }
        public DateTime? StopDate { get; set; }
        public bool CanContinueOveruse { get; set; }
        public string OveruseOverrideKey { get; set; }
        public string OveruseMessage { get; set; }
        public InvalidReason InvalidReason { get; set; }
        public string MaintenanceMessage { get; set; }
        public string MessageForUser { get; set; }
        public string MaintenanceURL { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public DateTime BuildDate { get; set; }
        public bool IsSubscription { get; set; }
        public SubscriptionStatus SubscriptionStatus { get; set; }
        public DateTime SubscriptionRenewalDate { get; set; }
        public bool SubscriptionNeedsServerCheck { get; set; }
        public bool CloudConnectEnabled { get; set; }
        public string[] DebugInfo { get; set; }

        public bool IsOK => AttemptedMode == EntitledMode && Entitled;
        public bool Registered => Source == EntitlementSource.Bundle || Source == EntitlementSource.KeyCode;
        public bool Entitled => AllowedModes != null && AllowedModes.Contains(EffectiveMode);
        public ExceptionBundle ExceptionBundle => null;
        public string LicenseCountString => LicenseCount.ToString();
        public DateTime IssueDate => DateTime.MinValue;
        public DateTime ExpirationDate => DateTime.MinValue;
        public bool SimulatorEnabled => false;

        public void Apply(LicenseStatusMode effectiveMode) => throw new NotSupportedException();
        public void ContinueOveruse() => throw new NotSupportedException();
        public void RefreshFromServer() => throw new NotSupportedException();
        public bool HasServerFlag(string FlagName) => false;
        public string ServerValue(string ParamName) => string.Empty;
        public void LockLicense() { }
        public void Dispose() { }

        public bool IsFreeMode() => ComponentEventArgs.JoinDisk(this);
        public bool IsStdMode() => ComponentEventArgs.Allocate(this);
        public bool IsProMode() => ComponentEventArgs.RemoveAspect(this);
        public bool IsCloudConnectEnabled() => ComponentEventArgs.OrderStub(this);
        public bool IsMaintenanceActive() => ComponentEventArgs.SelectDockingPane(this);

        public static implicit operator RemoteLicense(AssistantFactory license)
        {
            if (license == null)
                return null;

            return new RemoteLicense
            {
                ID = license.ID,
                Source = license.Source,
                EntitledMode = license.EntitledMode,
                EffectiveMode = license.EffectiveMode,
                AttemptedMode = license.AttemptedMode,
                TrialDaysRemaining = license.TrialDaysRemaining,
                DaysRunInTrial = license.DaysRunInTrial,
                TrialExpirationDate = license.TrialExpirationDate,
                Applied = license.Applied,
                ServerCheckPending = license.ServerCheckPending,
                AllowedModes = license.AllowedModes,
                ActiveTrial = license.ActiveTrial,
                TrialExpired = license.TrialExpired,
                TrialRunCount = license.TrialRunCount,
                InstallDate = license.InstallDate,
                LicenseCount = license.LicenseCount,
                LicenseKeyCode = license.LicenseKeyCode,
                MaintenanceGoodThrough = license.MaintenanceGoodThrough,
                MachineID = license.MachineID,
                ProgramVersion = license.ProgramVersion,
                StopDate = license.StopDate,
                CanContinueOveruse = license.CanContinueOveruse,
                OveruseOverrideKey = license.OveruseOverrideKey,
                OveruseMessage = license.OveruseMessage,
                InvalidReason = license.InvalidReason,
                MaintenanceMessage = license.MaintenanceMessage,
                MessageForUser = license.MessageForUser,
                MaintenanceURL = license.MaintenanceURL,
                Username = license.Username,
                Email = license.Email,
                BuildDate = license.BuildDate,
                IsSubscription = license.IsSubscription,
                SubscriptionStatus = license.SubscriptionStatus,
                SubscriptionRenewalDate = license.SubscriptionRenewalDate,
                SubscriptionNeedsServerCheck = license.SubscriptionNeedsServerCheck,
                CloudConnectEnabled = license.CloudConnectEnabled,
                DebugInfo = license.DebugInfo,
            };
        }

        public static implicit operator AssistantFactory(RemoteLicense license)
        {
            return null;
        }
    }
}
