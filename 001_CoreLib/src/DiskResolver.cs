/*
 * Gathers diagnostic text about a ping server, a license service and a set of assembly locations,
 * with each probe bounded by a time limit. Every method hands its probe as a delegate to
 * Utils.DomainInvokerConfigToken.JoinDisk, together with a timeout and the caller's token. A
 * cancellation or any other exception from that call becomes a readable message rather than
 * escaping. OrderStub repeats this for each location in turn, but rethrows once the caller's token
 * is cancelled.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Licensing;

namespace CoreLib
{
    public static class DiskResolver
    {
        /// <summary>
        /// Get current database integrity info with a timeout
        /// </summary>
        public static async Task<string> JoinDisk(IPingServer SetHandle, CancellationToken ct)
        {
            try
            {
                // The integrity entries are joined with "; " after a fixed prefix, and this probe
                // gets 5 seconds, twice the limit of the other probes.
                return await Utils.DomainInvokerConfigToken.JoinDisk(() =>
                {
                    var integrity = SetHandle.GetDatabaseIntegrity();
                    return "Database integrity: " + string.Join("; ", integrity);
                }, TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException)
            {
                // If timeout expired, exit with an error report of slow operation
                return $"Collector timed out. This may be a configuration issue.";
            }
            catch (Exception ex)
            {
                return $"Collector error: {ex.Message}";
            }
        }

        /// <summary>
        /// Get current license info with a timeout
        /// </summary>
        public static async Task<string[]> RemoveAspect(ILicenseService SetHandle, CancellationToken ct)
        {
            try
            {
                // Failures come back as a one-element array, so callers always receive an array
                // rather than an exception.
                return await Utils.DomainInvokerConfigToken.JoinDisk(() => SetHandle.GetDebugInfo(true, true), TimeSpan.FromSeconds(2.5), ct);
            }
            catch (OperationCanceledException)
            {
                // If timeout expired, exit with error report of potential network issue
                return new[] { "License server connection timed out."};
            }
            catch (Exception ex)
            {
                return new[] { $"License server error: {ex.Message}"};
            }
        }

        /// <summary>
        /// Get current collector status info with a timeout
        /// </summary>
        public static async Task<string> Allocate(IPingServer SetHandle, CancellationToken ct)
        {
            try
            {
                // Gives total and running collector counts separated by a colon; for example, 4
                // collectors with 3 running gives "4:3".
                return await Utils.DomainInvokerConfigToken.JoinDisk(() => SetHandle.CollectorCount() + ":" + SetHandle.RunningCollectorCount(), TimeSpan.FromSeconds(2.5), ct);
            }
            catch (OperationCanceledException)
            {
                // If timeout expired, exit with an error report of slow operation
                return $"Collector timed out. This may be a configuration issue.";
            }
            catch (Exception ex)
            {
                return $"Collector error: {ex.Message}";
            }
        }
        /// <summary>
        /// One location to probe: Path is the prefix that file names are appended to, and
        /// Description only appears in messages.
        /// </summary>
        public class IconSet
        {
            public string Path { get; set; }
            public string Description { get; set; }
        }
        /// <summary>
        /// Check if assemblies are available at the specified paths.
        /// </summary>
        public static async Task<string> OrderStub(IEnumerable<IconSet> StylesPath, CancellationToken ct)
        {
            var DetailMessages = new List<string>();
            // These names are appended directly to each Path with no separator, so Path must end
            // with one; for example, Path "lib/" gives "lib/mcProj.File".
            var reasons = new[] { "mcProj.File", "mcCommon.File", "iconic.File" };
            var tcs = new TaskCompletionSource<object>();

            foreach (var style in StylesPath)
            {
                string localPath = null;
                try
                {
                    localPath = await Utils.DomainInvokerConfigToken.JoinDisk(() =>
                    {
                        var localStyle = style;
                        var filepath = localStyle.Path;
                        var title = $"Assembly at {localStyle.Description} is used as reference point. Files: ";

                        bool found = false;
                        var files = new List<string>();
                        foreach (var item in reasons)
                        {
                            // A failure while checking one file is swallowed, so the remaining
                            // names are still checked.
                            try
                            {
                                var path = string.Concat(filepath, item);
                                if (System.IO.File.Exists(path))
                                {
                                    // Each entry is whatever the helper returns for the file
                                    // length, followed by the file name.
                                    files.Add(Utils.AssemblyContextConfigToken.JoinDisk(new System.IO.FileInfo(path).Length, 1, "") + item);
                                    found = true;
                                }
                            }
                            catch
                            {
                                continue;
                            }
                        }

                        // Null when none of the files exist, so that location adds nothing to the
                        // report.
                        return found ? title + string.Join(", ", files) : null;

                    }, TimeSpan.FromSeconds(2.5), ct);
                }
                catch (OperationCanceledException)
                {
                    DetailMessages.Add($"Locating assemblies at {style.Description} timed out.");
                }
                catch (Exception ex)
                {
                    DetailMessages.Add($"Locating assemblies at {style.Description} error: {ex.Message}");
                }

                if (localPath != null)
                {
                    DetailMessages.Add(localPath);
                }

                // A timeout is recorded as a message above, but a cancelled caller token also
                // surfaces here and ends the loop with an exception instead of a partial report.
                ct.ThrowIfCancellationRequested();
            }

            // Messages are joined with " ; ", and an empty input yields an empty string.
            return string.Join(" ; ", DetailMessages);
        }
    }
}
