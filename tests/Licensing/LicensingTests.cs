using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CoreLib;
using Newtonsoft.Json;
using Seldevel.Licensing;
using Seldevel.Controller;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Licensing
{
    public class LicensingTests
    {
        static string NewDataFolder() => Path.Combine(Path.GetTempPath(), "seldevel-licensing-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public async Task An_unentitled_licence_shows_Free_whatever_mode_is_asked_for_or_stored()
        {
            var folder = NewDataFolder();
            System.IO.Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "license.json"), JsonConvert.SerializeObject(new { EffectiveMode = LicenseStatusMode.Professional }));
            var licence = new MethodOptions(folder, null);
            Assert.Equal(LicenseStatusMode.Free, licence.GetCurrent().EffectiveMode);
            Assert.Equal(LicenseStatusMode.Free, licence.ChangeEffectiveMode(LicenseStatusMode.Professional).EffectiveMode);

            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var connection = await ServerConnection.Create(client, server, licence, null, null);
                Assert.DoesNotContain(connection.TargetColumnDefs, c => c is ControlQueue); // the Pro jitter column
            }
        }

        [Fact]
        public async Task A_key_that_does_not_read_or_is_for_another_product_is_refused_without_the_server()
        {
            var service = new MethodOptions(NewDataFolder(), null);

            Assert.False(service.CanApplyLicenseKey("not a key", out _, out var error));
            Assert.Equal("The license key is not valid; please check it and retry.", error);

            var other = await service.ValidateLicenseKey("XABCD-EFGH1-23456-JKLMN-PQRST", "Tester", null, null);
            Assert.Equal(InvalidReason.WrongProduct, other.InvalidReason);
            Assert.Equal(LicenseStatusMode.Free, other.EntitledMode);
        }

        [Fact]
        public void A_stored_key_needs_the_license_server_and_stays_Free_when_it_cannot_be_reached()
        {
            var folder = NewDataFolder();
            System.IO.Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "license.json"), JsonConvert.SerializeObject(new { LicenseKey = "SABCD-EFGH1-23456-JKLMN-PQRST", EffectiveMode = "Standard" }));

            var license = new MethodOptions(folder, null).GetCurrent();

            Assert.Equal(EntitlementSource.KeyCode, license.Source);
            Assert.Equal(InvalidReason.ServerCheckRequired, license.InvalidReason);
            Assert.True(license.ServerCheckPending);
            Assert.True(license.IsFreeMode());
        }

        [Fact]
        public void An_expired_trial_gives_Free()
        {
            var folder = NewDataFolder();
            System.IO.Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "trial.json"), JsonConvert.SerializeObject(new { InstallDate = DateTime.UtcNow.AddDays(-40), TrialExpiration = DateTime.UtcNow.AddDays(-10), DaysRun = 30 }));

            var license = new MethodOptions(folder, null).GetCurrent();

            Assert.Equal(EntitlementSource.Trial, license.Source);
            Assert.True(license.TrialExpired);
            Assert.Equal(InvalidReason.TrialExpired, license.InvalidReason);
            Assert.Equal(0, license.TrialDaysRemaining);
            Assert.True(license.IsFreeMode());
        }
    }
}
