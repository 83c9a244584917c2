using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.Controller;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Workspace
{
    public class LegacyWorkspaceTests
    {
        [Fact]
        public async Task A_legacy_xml_workspace_imports_its_targets_with_their_data_and_its_summary()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var traced = Pp2.Pp2ServiceTests.TracedAndPaused(server);
                int rows = traced.GetCsvString(false, "u", DateTime.MinValue.Ticks, 0).Split('\n').Length;
                // a legacy workspace is an XML file beside a folder of the same name holding its targets' data files
                string file = Path.Combine(service.DataFolder, "office.pws");
                System.IO.Directory.CreateDirectory(Path.Combine(service.DataFolder, "office"));
                File.WriteAllBytes(Path.Combine(service.DataFolder, "office", "loopback.pp2"), await server.SavePP2(traced.CollectorID, default, default, -1, null));
                File.WriteAllText(file, @"<?xml version=""1.0"" encoding=""utf-8""?>
<Targets>
  <Target TargetName=""loopback"" IP=""127.0.0.1"" DNS=""localhost"" UniqueID=""T1"" TargetPaused=""true"" WorkspaceDataFile=""loopback.pp2""><TimeGraphs /></Target>
  <Target TargetName=""gateway"" IP=""127.0.0.2"" DNS=""gateway"" UniqueID=""T2"" TargetPaused=""true""><TimeGraphs /></Target>
</Targets>
<Summaries>
  <Summary SummaryCaption=""Office"" AllTargets=""0"" UniqueID=""S1""><Targets><Target TargetID=""T1"" HostID=""H1"" IP=""127.0.0.1"" /></Targets><TimeGraphs /></Summary>
</Summaries>
<Controls><View><Control><Control Visible=""true"" UniqueID=""T1"" /></Control></View></Controls>");

                // the import starts a squad named after the file, which closes the running traces
                var import = CoreLib.ActionScope.JoinDisk(server, file, true, null);
                var result = await import.ImportTask.Value;

                Assert.Equal("office", result.NewSquad.Description);
                var targets = result.LegacyWorkspaceResult.ImportTargetResults;
                Assert.All(targets, target => Assert.Null(target.Exception));
                Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, targets.Select(target => target.Collector.GetTargetHost().IPAddress.ToString()));
                Assert.Equal(rows, targets[0].Collector.GetCsvString(false, "u", DateTime.MinValue.Ticks, 0).Split('\n').Length);
                var summary = Assert.Single(result.LegacyWorkspaceResult.ImportSummaryResults).Summary;
                Assert.Equal("Office", summary.Name);
                var host = Assert.Single(server.FindSummaryByUniqueID(summary.UniqueID).Hosts);
                Assert.Equal((targets[0].Collector.CollectorID, targets[0].Collector.GetTargetHost().HostID), (host.CollectorID, host.HostID));
            }
        }
    }
}
