using System;
using System.Threading;
using Remoting;
using Seldevel.Common;

// The client library's example: connect to a running service, trace a target, print each hop as it comes,
// then the per-host stats, and close the trace. Usage: Example <target> [port]
public static class Program
{
    public static int Main(string[] args)
    {
        string target = args.Length > 0 ? args[0] : "127.0.0.1";
        int port = args.Length > 1 ? int.Parse(args[1]) : 7464;

        RemoteHelper.Init(ConstructType.Client);
        using var transport = new BasicTcpClient(new APIInfo(1, 1));
        transport.ConnectAsync(port).GetAwaiter().GetResult();
        var server = new CoreLib.ActivatorScope(transport.GetSingletonServiceIDByName("IPingServer"), transport);
        Console.WriteLine($"Connected to service {server.GetServerVersion()}");

        // the client resolves the target; the service traces the address it is given
        var address = System.Linq.Enumerable.First(System.Net.Dns.GetHostAddresses(target), a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        string collectorID = server.CreateNewTrace(target, address, target, server.GetDefaultConfigID(), TimeSpan.FromSeconds(1), null, true);
        var collector = server.GetCollectorByID(collectorID);
        collector.TraceHopEvent += hop => Console.WriteLine($"{hop.TraceDate:HH:mm:ss.fff} hop {hop.HopNumber}: host {hop.HostID} {hop.Latency} ms");

        Thread.Sleep(TimeSpan.FromSeconds(5));
        var statDefs = new CoreLib.NodeStack(server.GetAllHostStatDefs().GetAwaiter().GetResult());
        var stats = collector.GetTraceStats(DateTime.MinValue, DateTime.MaxValue, null);
        stats.SetStatDefs(statDefs);
        foreach (var stat in stats.Stats)
        {
            var host = collector.GetHost(stat.HostID);
            Console.Write($"{host.IPAddress} {host.HostName}:");
            foreach (var def in new[] { "Average", "Minimum", "Maximum", "LostPacketCount", "TotalPacketCount" })
                Console.Write($" {def}={stat[statDefs[def]]}");
            Console.WriteLine();
        }
        collector.Close(false);
        return 0;
    }
}
