using System;
using System.IO;
using Seldevel.Settings;
using Seldevel.Tests.Engine;
using Seldevel.ViewModel;
using Xunit;

namespace Seldevel.Tests.Client
{
    public class OptionsEditorTests
    {
        [Fact]
        public void The_options_editor_loads_changes_and_saves_the_default_trace_interval_to_the_service()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var editor = new SettingsViewModel(service.Host.License.GetCurrent, server, new SettingStorage(Path.Combine(service.DataFolder, "client")));
                editor.Load();
                var config = editor.Settings[SettingPaths.ConnectionConfigurations].Children[0];
                Assert.Equal(TimeSpan.FromSeconds(2.5), config["Engine"]["TraceInterval"].GetValue<TimeSpan>());

                config["Engine"]["TraceInterval"].SetValue(TimeSpan.FromSeconds(7));
                editor.Save();
                Assert.Equal(TimeSpan.FromSeconds(7), server.GetDefaultTraceInterval());
            }
        }
    }
}
