using MailKit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
	public static class DockingPaneDictionary
	{
		public static NGraphics.Color JoinDisk(this ActivatorDictionary ourColor) => new NGraphics.Color(ourColor.ReplaceControl, ourColor.OpenStore, ourColor.SaveSolution, (double)ourColor.UpdateOptions);
	}

	public class DomainSerializer : ServerDictionary
	{
		IEnumerable<string> hostnames;
		ServerFactory xAgentFactory;
		TimeSpan ourTimeout;
		string defaultSubmitURI;
		long defaultTaskIDPrefix;

		PartitionConverter hostResolver;

		TaskCompletionSource<object> batchEndSource = new TaskCompletionSource<object>();

		public DomainSerializer(PartitionConverter hostResolver, IEnumerable<string> hostnames, ServerFactory xAgentFactory, TimeSpan ourTimeout, string defaultSubmitURI, long defaultTaskIDPrefix = 0) // NOTE: hostnames can also be IP addresses...
		{
			this.hostResolver = hostResolver;
			this.xAgentFactory = xAgentFactory;
			this.hostnames = hostnames;
			this.ourTimeout = ourTimeout;
			this.defaultSubmitURI = defaultSubmitURI;
			this.defaultTaskIDPrefix = defaultTaskIDPrefix;
			this.BatchTask = this.batchEndSource.Task;
		}

		public int Count => this.hostnames.Count();

		public string LastStatusMessage { get; private set; }

		public Task BatchTask { get; private set; }

		public CancellationTokenSource CancelToken { get; private set; } = new CancellationTokenSource();

		public event SelectionAttribute JoinDisk;

		public event SymbolConverter RemoveAspect;

		public event DriveInvoker Allocate;

		public event ResourceAttribute OrderStub;

		void Startup(string update)
		{
			this.LastStatusMessage = update;
			this.RemoveAspect?.Invoke(update);
		}

		public Task OpenStub() => Task.Factory.StartNew(this.LoadSolution);

		class HostResolveException : Exception
		{
			public HostResolveException(string message, Exception inner)
				: base(message, inner)
			{

			}
		}

		async void Startup(IEnumerable<string> hostnames)
		{
			var providers = new List<ICollector>();

			using (var resolveQueue = new ComponentSetConfigToken("HostnameResolution", 40, default(TimeSpan)))
			{
				var tasks = hostnames
					.Select(hostname =>
					{
						StubOptions info = StubOptions.UpdateFunction(hostname);

						if (!OptionsSettingsConfigToken.JoinDisk(info.IPAddress))
						{
							return Task.FromResult(info);
						}

						return resolveQueue.OrderStub<StubOptions>(() =>
						{
							this.Startup($"Resolving {info.Hostname} ...");

							if (this.defaultTaskIDPrefix != 0)
							{
								return info;
							}

							try
							{
								info.IPAddress = PluginLoader.Resolve(this.hostResolver, info);
								return info;
							}
							catch (Exception ex)
							{
								throw new HostResolveException($"Resolving {info.Hostname} failed ({ex.Message})!", ex);
							}
						});
					})
					.ToList();

				int count = 0;

				while (tasks.Count > 0)
				{
					if (this.CancelToken.IsCancellationRequested)
					{
						this.OrderStub?.Invoke("Cancelled!");
						break;
					}

					int completedTaskIndex = Task.WaitAny(tasks.ToArray());
					Task<StubOptions> completedTask = tasks[completedTaskIndex];
					tasks.RemoveAt(completedTaskIndex);

					try
					{
						var targetHost = await completedTask;

						ICollector provider;
						if (this.defaultTaskIDPrefix != 0)
						{
							provider = await this.xAgentFactory.FreeServer(targetHost.RemoveAspect, this.defaultSubmitURI, this.ourTimeout, this.defaultTaskIDPrefix);
						}
						else
						{
							provider = await this.xAgentFactory.GenerateBuilder(targetHost.RemoveAspect, targetHost.Hostname, targetHost.IPAddress, this.defaultSubmitURI, this.ourTimeout, true);
						}
						providers.Add(provider);

						this.Startup($"Created provider: {targetHost.Hostname} ({provider.TargetHost.IPAddress})!");
					}
					catch (Exception ex)
					{
						this.Allocate?.Invoke($"ERROR while creating provider ({ex.Message})!", ex);
					}

					int completedCount = ++count;
					float progressPc = ((float)completedCount / (float)this.Count) * 100f;
					this.JoinDisk?.Invoke(new ProgressChangedEventArgs { ProgressPercent = progressPc });
				}

				this.batchEndSource.SetResult(null);
			}

			this.OrderStub?.Invoke($"Starting scanners...");

			foreach (ICollector provider in providers)
			{
				CollectorStatus status = provider.Start();
			}
		}

		void LoadSolution() => this.Startup(hostnames);
	}
}
