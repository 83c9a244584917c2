/*
 * Device settings: a keep-screen-on flag and a list of past targets.
 */
using CoreLib;
using System.Collections.Generic;

namespace Seldevel.Model
{
    public interface IDeviceSettings
    {
        bool KeepScreenOn { get; set; }

        List<string> TargetHistory { get; set; }
    }
}
