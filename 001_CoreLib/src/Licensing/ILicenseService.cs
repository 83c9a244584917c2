/*
 * License operations: check whether a key can be applied, returning the parsed PluginSettings or
 * an error; validate the current license, or a key with username, email and overuse override; and
 * handle a power-up URI. Licenses are applied, refreshed, switched to another mode or scheduled
 * for restart by ID. Key and URI validation return Task<ILicense>, and the other calls are
 * synchronous. LicenseApplied and RemoteLicenseApplied are ControlManager events.
 */
using CoreLib;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Utils;
using Seldevel.ExceptionManagement;

namespace Seldevel.Licensing
{
    public interface ILicenseService
    {
        event ControlManager LicenseApplied;
        event ControlManager RemoteLicenseApplied;

        bool CanApplyLicenseKey(string licenseKey, out PluginSettings parsedKey, out string error);
        ILicense ValidateLicense();
        Task<ILicense> ValidateLicenseKey(string licenseKey, string username, string email, string overuseOverride);
        Task<ILicense> HandlePowerUpUrl(Uri uri);
        void ApplyLicense(string licenseID, LicenseStatusMode effectiveMode);
        void ContinueOveruse(string licenseID);
        void RefreshFromServer(string licenseID);
        ILicense ChangeEffectiveMode(LicenseStatusMode mode);
        void ApplyLicenseOnRestart(string licenseID, LicenseStatusMode mode);
        ILicense GetCurrent();
        string[] GetDebugInfo(bool incBundleValues, bool includeKey);
    }
}
