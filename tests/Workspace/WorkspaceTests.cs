using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Seldevel.Controller;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Workspace
{
    public class WorkspaceTests
    {
        [Fact]
        public async Task A_workspace_exported_to_a_zip_imports_back_as_a_new_squad_with_its_sessions()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var squad = server.StartNewSquad("exported");
                var traced = Pp2.Pp2ServiceTests.TracedAndPaused(server);
                string oldSessionID = traced.SessionID;

                string file = Path.Combine(service.DataFolder, "export.zip");
                await CoreLib.ToolboxEditor.JoinDisk(server, squad, new JObject { ["windows"] = new JArray(oldSessionID) }, file, null);

                Exception error = null;
                var import = CoreLib.ActionScope.JoinDisk(server, file, false, ex => error = ex);
                var result = await import.ImportTask.Value;

                Assert.Null(error);
                Assert.NotEqual(squad.Guid, result.NewSquad.Guid);
                Assert.Equal("exported", result.WorkspaceState.SquadDescription);
                // the session comes back under its ID, loaded from its .pp2 by a new collector of the new squad
                Assert.Equal(oldSessionID, (string)result.WorkspaceState.Settings["windows"][0]);
                var loaded = Assert.Single(server.GetCollectorSessionData(), s => s.SessionID == oldSessionID);
                Assert.NotEqual(traced.CollectorID, loaded.CollectorID);
                Assert.Equal(IPAddress.Loopback, server.GetCollectorByID(loaded.CollectorID).GetTargetHost().IPAddress);
            }
        }
    }
}
