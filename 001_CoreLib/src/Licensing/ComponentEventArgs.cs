using Seldevel.Licensing;

namespace CoreLib
{
    /// <summary>
    /// The edition questions asked of a licence or of an effective mode. A licence that is not entitled to
    /// its effective mode counts as Free, and so does any mode that is not Standard or Professional.
    /// </summary>
    public static class ComponentEventArgs
    {
        /// <summary>Free mode.</summary>
        public static bool JoinDisk(ILicense license)
        {
            return license == null || !license.Entitled || JoinDisk(license.EffectiveMode);
        }

        /// <summary>Free mode.</summary>
        public static bool JoinDisk(LicenseStatusMode mode)
        {
            return mode != LicenseStatusMode.Standard && mode != LicenseStatusMode.Professional;
        }

        /// <summary>Free mode, as the effective-mode function says.</summary>
        public static bool JoinDisk(System.Func<LicenseStatusMode> mode)
        {
            return JoinDisk(mode());
        }

        /// <summary>Standard mode.</summary>
        public static bool Allocate(ILicense license)
        {
            return !JoinDisk(license) && license.EffectiveMode == LicenseStatusMode.Standard;
        }

        /// <summary>Professional mode.</summary>
        public static bool RemoveAspect(ILicense license)
        {
            return !JoinDisk(license) && license.EffectiveMode == LicenseStatusMode.Professional;
        }

        /// <summary>Cloud connect is enabled by the licence.</summary>
        public static bool OrderStub(ILicense license)
        {
            return !JoinDisk(license) && license.CloudConnectEnabled;
        }

        /// <summary>Maintenance is still running.</summary>
        public static bool SelectDockingPane(ILicense license)
        {
            return license != null && license.MaintenanceGoodThrough > System.DateTime.Now;
        }

        /// <summary>The name of the licence's entitled edition.</summary>
        public static string GenerateAction(ILicense license)
        {
            return license.EntitledMode.ToString();
        }
    }
}
