using System;
using System.Net;
using System.Threading.Tasks;
using Seldevel.Controller;

namespace CoreLib
{
	/// <summary>
	/// Makes the collectors of a bulk add (<see cref="DomainSerializer"/>): a trace of each target on the service,
	/// created paused for the bulk add to start. A target handed to a remote agent (a task ID prefix and a submit URI)
	/// needs that agent, which is not part of this product: it is refused.
	/// </summary>
	public class ServerFactory
	{
		private readonly IPingServer pingServer;

		public ServerFactory(IPingServer pingServer)
		{
			this.pingServer = pingServer;
		}

		public async Task<ICollector> GenerateBuilder(string target, string hostname, IPAddress address, string submitURI, TimeSpan timeout, bool paused)
		{
			string collectorID = await pingServer.CreateNewTraceAsync(target, address, hostname, pingServer.GetDefaultConfigID(), pingServer.GetDefaultTraceInterval(), null, !paused).ConfigureAwait(false);
			return await pingServer.GetCollectorByIDAsync(collectorID).ConfigureAwait(false);
		}

		public Task<ICollector> FreeServer(string target, string submitURI, TimeSpan timeout, long taskIDPrefix)
		{
			return Task.FromException<ICollector>(new NotSupportedException($"No remote agent takes targets here ({target}, task {taskIDPrefix})."));
		}
	}
}
