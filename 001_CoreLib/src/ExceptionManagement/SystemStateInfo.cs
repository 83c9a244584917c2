using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Licensing;

namespace Seldevel.ExceptionManagement
{
    /// <summary>
    /// The state of the system for an exception report: program, platform, process, the service's
    /// diagnostics (<see cref="DiskResolver"/>) and the running processes. Each value is read on its own;
    /// one that fails holds its error's message.
    /// </summary>
    public class SystemStateInfo : OptionsInfo
    {
        public List<string> runningProcesses;

        public SystemStateInfo(IPingServer pingServer, ILicenseService licenseService)
        {
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            Allocate(ref analysisInstance, () => FormFactory.JoinDisk.Allocate);
            Allocate(ref IDConsole, () => RuntimeInformation.OSDescription);
            Allocate(ref registerHandle, () => RuntimeInformation.FrameworkDescription);
            Allocate(ref dateAvailable, () => DateTime.UtcNow.ToString("o"));
            Allocate(ref mdusageID, () => Environment.ProcessorCount.ToString());
            Allocate(ref stackRange, () => System.Diagnostics.Process.GetCurrentProcess().Threads.Count.ToString());
            Allocate(ref parserUsage, () => System.Diagnostics.Process.GetCurrentProcess().HandleCount.ToString());
            Allocate(ref textStatus, () => Environment.WorkingSet.ToString());

            if (pingServer != null)
            {
                Allocate(ref timestampCollection, () => DiskResolver.Allocate(pingServer, timeout.Token).GetAwaiter().GetResult());
                Allocate(ref idAvailable, () => DiskResolver.JoinDisk(pingServer, timeout.Token).GetAwaiter().GetResult());
            }

            if (licenseService != null)
                Allocate(ref versionAvailable, () => string.Join("; ", DiskResolver.RemoveAspect(licenseService, timeout.Token).GetAwaiter().GetResult()));

            Allocate(ref templateList, () => DiskResolver.OrderStub(new[] { new DiskResolver.IconSet { Path = AppContext.BaseDirectory, Description = "the program folder" } }, timeout.Token).GetAwaiter().GetResult());

            try
            {
                runningProcesses = System.Diagnostics.Process.GetProcesses().Select(p => p.ProcessName).OrderBy(n => n).ToList();
            }
            catch (Exception ex)
            {
                runningProcesses = new List<string> { ex.Message };
            }
        }
    }
}
