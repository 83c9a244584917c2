using System;
using System.Linq;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Settings
{
    public class SettingsJobTests
    {
        [Fact]
        public void A_client_changes_the_default_trace_interval_and_it_outlives_a_restart()
        {
            string folder;
            using (var service = new RunningService())
            {
                folder = service.DataFolder;
                var (client, server) = service.Connect();
                using (client)
                {
                    Assert.Equal("default", server.GetDefaultConfigID());
                    Assert.Equal("default", Assert.Single(server.GetConfigurations()).ID);
                    Assert.NotNull(server.GetPacketTypeMeta(CoreLib.AssemblyDesigner.Name));
                    Assert.Null(server.GetSettingMetaUI("NoSuchSettings"));

                    var meta = MetaUI.MetaSettings.Deserialize(server.GetSettingMetaUI("ServerSettings").Settings);
                    meta.Root.Children.First(c => c.Name == "Configurations").Children[0]["Engine"]["TraceInterval"].SetValue(TimeSpan.FromSeconds(5));
                    server.SaveMetaSettings(meta);
                    Assert.Equal(TimeSpan.FromSeconds(5), server.GetDefaultTraceInterval());
                }
            }

            using (var restarted = Seldevel.Server.ServiceHost.Start(0, folder))
                Assert.Equal(TimeSpan.FromSeconds(5), restarted.Server.GetDefaultTraceInterval());
        }
    }
}
