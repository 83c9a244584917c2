using System;
using System.IO;
using CoreLib;
using MetaUI;
using Seldevel.PacketGenerator;
using Seldevel.Settings;
using Xunit;

namespace Seldevel.Tests.Settings
{
    public class SettingStorageTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));

        public SettingStorageTests()
        {
            // The engine settings describe the settings of their ping type, taken from the registered generators:
            // the one the service registers at its start.
            if (!ResourceEditor.aal.Exists(g => g.ID == AssemblyDesigner.Name))
                ResourceEditor.aal.Add(new PacketGenInfo { ID = AssemblyDesigner.Name, GenericPacketType = Seldevel.PacketGenerator.GenericPacketType.ICMP, CreateGenerator = info => new AssemblyDesigner(), CreateSettings = info => new BitmapDesigner(), SettingMetaFactory = (info, settings) => new MetaStuff { Settings = new MetaUI.MetaSettings(settings).Serialize(false) } });
        }

        public void Dispose()
        {
            if (System.IO.Directory.Exists(_folder))
                System.IO.Directory.Delete(_folder, true);
        }

        [Fact]
        public void ANewFolderGetsTheDefaultConfiguration()
        {
            var storage = new SettingStorage(_folder);

            var config = storage.GetServerConfiguration(null);

            Assert.Equal("default", config.ID);
            Assert.Equal(TimeSpan.FromSeconds(2.5), config.Engine.TraceInterval);
            Assert.Single(storage.GetServerConfigurations());
            Assert.True(File.Exists(Path.Combine(_folder, SettingStorage.ServerSettingsFileName)));
        }

        [Fact]
        public void AnUnknownConfigurationOrDescriptionIsRefused()
        {
            var storage = new SettingStorage(_folder);

            Assert.Null(storage.GetServerConfiguration("no-such-configuration"));
            Assert.Null(storage.GetServerMetaStuff("NoSuchSettings"));
        }
    }
}
