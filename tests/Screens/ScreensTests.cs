using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CoreLib;
using Remoting;
using ScreenService;
using Xunit;

namespace Seldevel.Tests.Screens
{
    public class ScreensTests
    {
        [Fact]
        public async Task A_client_gets_a_page_acts_on_it_and_loads_its_resources()
        {
            ContractHelper.Init(ConstructType.Server, new[] { typeof(ScreenServer).Assembly });
            ContractHelper.Init(ConstructType.Client, new[] { typeof(ScreenServer).Assembly });
            IconQueue.TimeSpanSeparator = ":";

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var server = new BasicTcpServer(new APIInfo(1, 1), "1.0");
            server.Start(port);
            new ScreenServer(new ScreenResourceLoader(), server);

            var client = new BasicTcpClient(new APIInfo(1, 1));
            for (int attempt = 0; ; attempt++)
            {
                try { await client.ConnectAsync(port, 5000); break; }
                catch (SocketException) when (attempt < 50) { await Task.Delay(100); client = new BasicTcpClient(new APIInfo(1, 1)); }
            }
            var screens = new OutlineInfo(client.GetSingletonServiceIDByName(nameof(IScreenService)), client);

            var page = screens.GetPage(new ToolboxCollection { Page = "specialpages/alerteditor" });
            Assert.Contains("Alert: New alert", page.HTML);
            Assert.Contains("Editing alert New alert.", page.HTML);
            Assert.Contains("h1 { font-size: 16px; }", page.HTML);

            var save = new ExpandoObject();
            ((IDictionary<string, object>)save)["action"] = "save";
            ((IDictionary<string, object>)save)["name"] = "Gateway down";
            var saved = screens.DoAction(new ToolboxCollection { Page = "specialpages/alerteditor", RequestParams = save });
            Assert.Contains("Saved alert Gateway down.", saved.HTML);

            Assert.Equal("h1 { font-size: 16px; }\n", Encoding.UTF8.GetString(screens.GetBinaryResource("specialpages/alerteditor/style.css")));

            var missing = screens.GetPage(new ToolboxCollection { Page = "specialpages/nosuchpage" });
            Assert.Contains("This page is not available.", missing.HTML);
        }
    }
}
