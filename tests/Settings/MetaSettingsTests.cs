using System;
using System.Linq;
using MetaUI;
using Seldevel.Settings;
using Seldevel.Settings.Server;
using Xunit;

namespace Seldevel.Tests.Settings
{
    [MetaSettingOption(MemberInclusion.OptOut)]
    public class OptOutSample : SettingsBase
    {
        [Setting(typeof(TimeSpan), "0:00:00:02.5")]
        public TimeSpan Interval { get; set; }

        public string Label { get; set; }

        [MetaSettingIgnore]
        public string Hidden { get; set; }
    }

    public class MetaSettingsTests
    {
        [Fact]
        public void DescribesTheSettingMembersWithTypesAndDefaults()
        {
            var meta = new MetaSettings(new EmailSettings());

            Assert.Equal("EmailSettings", meta.Root.Name);
            Assert.Equal(new[] { "SmtpServer", "ServerPort", "UseStartTls", "UseSmtpAuth", "SmtpServerUsername", "SmtpServerPassword", "ReturnAddress" },
                meta.Root.Children.Select(c => c.Name));
            Assert.Equal(MetaSettingType.Int32, meta["ServerPort"].MetaType);
            Assert.Equal(25, meta["ServerPort"].GetValue<int>());
            Assert.Equal(MetaSettingType.Bool, meta["UseStartTls"].MetaType);
            Assert.True(meta["UseStartTls"].GetValue<bool>());

            var copy = MetaSettings.Deserialize(meta.Serialize(false));
            Assert.Equal(25, copy["ServerPort"].GetValue<int>());
            Assert.Same(copy.Root, copy["ServerPort"].Parent);
        }

        [Fact]
        public void OptOutTakesAllPublicMembersButTheIgnoredOnes()
        {
            var meta = new MetaSettings(new OptOutSample());

            Assert.Equal(new[] { "Interval", "Label" }, meta.Root.Children.Select(c => c.Name));
            Assert.Equal(MetaSettingType.Timespan, meta["Interval"].MetaType);
            Assert.Equal(TimeSpan.FromSeconds(2.5), meta["Interval"].GetValue<TimeSpan>());
        }

        [Fact]
        public void AnUnknownPathIsRefused()
        {
            var meta = new MetaSettings(new EmailSettings());

            Assert.Null(meta.GetSetting("NoSuchSetting"));
            Assert.Throws<MissingSettingException>(() => meta["NoSuchSetting"]);
        }

        [Fact]
        public void SaveWritesEditedValuesIntoTheObject()
        {
            var meta = new MetaSettings(new EmailSettings());
            meta["ServerPort"].SetValue(587);
            meta["SmtpServer"].SetValue("smtp.example.test");

            var settings = new EmailSettings();
            meta.Save(settings);

            Assert.Equal(587, settings.ServerPort);
            Assert.Equal("smtp.example.test", settings.SmtpServer);
        }
    }
}
