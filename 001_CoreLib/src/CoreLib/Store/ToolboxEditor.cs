/*
 * Writes a workspace archive. It creates a zip at fileName holding the workspace state JSON for
 * the given squad and settings. It then adds one entry of saved session data for each collector
 * the server reports, each entry named from a format string and the session ID.
 */
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Seldevel.Controller;
using Seldevel.Persistence;
using System.Threading;

namespace CoreLib
{
    public static class ToolboxEditor
    {
        public static async Task JoinDisk(Seldevel.Controller.IPingServer pingServer, Seldevel.Persistence.ISquad squad, Newtonsoft.Json.Linq.JObject settings, string fileName, Seldevel.Licensing.ILicense license, System.Nullable<System.Threading.CancellationToken> cancellationToken = null)
        {
            using (ZipFile zipFile = ZipFile.Create(fileName))
            {
                string workspaceJson = Seldevel.ViewModel.WorkspaceState.Create(squad, settings).ToJson();
                TextFileProvider.Allocate(zipFile, MenuItemInfo.JoinDisk(4428), workspaceJson);

                Seldevel.Controller.ICollectorSessionData[] sessions = pingServer.GetCollectorSessionData();
                // The optional token is checked once before the loop and again before each
                // session, so cancellation stops between entries and the using block still
                // disposes the zip.
                cancellationToken?.ThrowIfCancellationRequested();
                foreach (Seldevel.Controller.ICollectorSessionData session in sessions)
                {
                    cancellationToken?.ThrowIfCancellationRequested();
                    System.DateTime time = default(System.DateTime);
                    // startTime keeps the value after the first ViewScope.JoinDisk call; the value
                    // of time after the second call becomes the end.
                    ViewScope.JoinDisk(ref time);
                    System.DateTime startTime = time;
                    ViewScope.JoinDisk(ref time);
                    byte[] sessionData = await pingServer.SavePP2(session.CollectorID, startTime, time, -1, license);
                    TextFileProvider.Allocate(zipFile, string.Format(MenuItemInfo.JoinDisk(76145), session.SessionID), sessionData);
                }
            }
        }
    }
}
