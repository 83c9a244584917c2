using System;
using System.Linq;
using System.Net;
using Seldevel.Utils;
using Utils;
using Xunit;

namespace Seldevel.Tests.Utils
{
    public class UtilsTests
    {
        [Theory]
        [InlineData("1:10:23.5", 4223.5)]
        [InlineData("10 minutes, 5 seconds", 605)]
        [InlineData("1h 30m", 5400)]
        [InlineData("90", 90)]
        public void Durations_parse_from_the_forms_people_write(string text, double seconds)
        {
            Assert.Equal(TimeSpan.FromSeconds(seconds), TimeSpanParser.TimeSpanFromString(text));
        }

        [Fact]
        public void A_displayed_duration_parses_back_and_nonsense_is_refused()
        {
            var span = new TimeSpan(1, 2, 0, 5, 500);
            Assert.Equal(span, TimeSpanParser.TimeSpanFromString(TimeSpanParser.ToDisplayString(span)));
            Assert.Throws<FormatException>(() => TimeSpanParser.TimeSpanFromString("soon"));
        }

        [Fact]
        public void Times_bucket_down_to_the_period_and_keep_their_kind()
        {
            var time = new DateTime(2026, 12, 10, 18, 47, 31, DateTimeKind.Utc);
            Assert.Equal(new DateTime(2026, 12, 10, 18, 45, 0, DateTimeKind.Utc), time.RemoveAspect(TimeSpan.FromMinutes(5)));
            Assert.Equal(DateTimeKind.Utc, time.RemoveAspect(TimeSpan.FromMinutes(5)).Kind);
            Assert.Equal(time, PluginListConfigToken.UpdateFunction(PluginListConfigToken.SelectDockingPane(time)));
        }

        [Fact]
        public void IP_masks_match_single_addresses_CIDR_and_wildcards()
        {
            Assert.True(NetworkLayoutConfigToken.OpenStub("10.1.0.0/16").Allocate(IPAddress.Parse("10.1.200.3")));
            Assert.False(NetworkLayoutConfigToken.OpenStub("10.1.0.0/16").Allocate(IPAddress.Parse("10.2.0.1")));
            Assert.True(NetworkLayoutConfigToken.OpenStub("192.168.*.*").Allocate(IPAddress.Parse("192.168.7.9")));
            Assert.False(NetworkLayoutConfigToken.OpenStub("127.0.0.1").Allocate(IPAddress.Parse("127.0.0.2")));
            Assert.Equal(new[] { "192.168.1.1", "192.168.1.2" },
                NetworkLayoutConfigToken.RemoveAspect(IPAddress.Parse("192.168.1.0"), 2).Select(a => a.ToString()));
        }
    }
}
