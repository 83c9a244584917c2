using System.Collections.Generic;
using System.Dynamic;
using System.Text;
using CoreLib;
using ScreenService;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Screens
{
    public class ScreensServiceTests
    {
        [Fact]
        public void A_client_of_the_service_gets_a_page_acts_on_it_and_loads_a_resource()
        {
            using var service = new RunningService();
            var (client, _) = service.Connect();
            using (client)
            {
                var screens = new OutlineInfo(client.GetSingletonServiceIDByName(nameof(IScreenService)), client);

                var page = screens.GetPage(new ToolboxCollection { Page = "specialpages/alerteditor" }).HTML;
                Assert.Contains("Alert: New alert", page);
                Assert.Contains("Editing alert New alert.", page);
                Assert.Contains("h1 { font-size: 16px; }", page);
                var named = new ExpandoObject();
                ((IDictionary<string, object>)named)["name"] = "Gateway down";
                Assert.Contains("Editing alert Gateway down.", screens.DoAction(new ToolboxCollection { Page = "specialpages/alerteditor", RequestParams = named }).HTML);
                Assert.Equal("h1 { font-size: 16px; }\n", Encoding.UTF8.GetString(screens.GetBinaryResource("specialpages/alerteditor/style.css")));
                Assert.Contains("This page is not available.", screens.GetPage(new ToolboxCollection { Page = "specialpages/nosuchpage" }).HTML);
            }
        }
    }
}
