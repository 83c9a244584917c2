using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using CoreLib;
using Remoting;
using Seldevel.Common;
using Seldevel.ExceptionManagement;
using Seldevel.Licensing;
using ScreenService;
using Seldevel.PacketGenerator;
using Seldevel.Settings;

namespace Seldevel.Server
{
    /// <summary>
    /// The service's start: creates the engine's classes as they join and serves them on a loopback port until stopped.
    /// Usage: Seldevel.Server [port] [data folder] [licence server URL]
    /// </summary>
    public static class Program
    {
        public const int DefaultPort = 7464;

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            string dataFolder = Path.GetFullPath(args.Length > 1 ? args[1]
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seldevel"));

            Uri licenseServer = args.Length > 2 ? new Uri(args[2]) : null;

            ServiceHost host;
            try
            {
                host = ServiceHost.Start(port, dataFolder, licenseServer);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                Console.Error.WriteLine($"Port {port} is already in use: is the service running already?");
                return 1;
            }

            Console.WriteLine($"Seldevel service {host.Server.GetServerVersion()} listening on 127.0.0.1:{port}, data in {dataFolder}");
            using (var stopped = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); })) // .NET raises no ProcessExit on SIGTERM
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stopped.Set();
                stopped.Wait();
            }
            host.Dispose();
            return 0;
        }
    }

    /// <summary>The running service: the transport, the settings and the server object, wired as the code implies.</summary>
    public sealed class ServiceHost : IDisposable
    {
        public BasicTcpServer Transport { get; private set; }
        public EmulatorOptions Server { get; private set; }
        public MethodOptions License { get; private set; }
        public WindowDictionary ExceptionLog { get; private set; }
        public Seldevel.Alerts.AlertSystem Alerts { get; private set; }

        public static ServiceHost Start(int port, string dataFolder, Uri licenseServer = null)
        {
            System.IO.Directory.CreateDirectory(dataFolder);
            FormFactory.RemoveAspect(new ServerProductInfo(dataFolder));
            RemoteHelper.Init(ConstructType.Server);

            var host = new ServiceHost();
            host.Transport = new BasicTcpServer(new APIInfo(1, 1), typeof(EmulatorOptions).Assembly.GetName().Version.ToString());
            var settings = new SettingStorage(dataFolder);
            var storage = new StreamService(settings.GetServerSettings().DatabaseFolder ?? dataFolder);
            host.Server = new EmulatorOptions(FormFactory.ProductInfo, host.Transport, settings, storage, null);
            host.Server.AllocateVector(new PacketGenInfo
            {
                ID = AssemblyDesigner.Name,
                Name = AssemblyDesigner.Name,
                GenericPacketType = GenericPacketType.ICMP,
                CreateGenerator = info => new AssemblyDesigner(),
                CreateSettings = info => new BitmapDesigner(),
                SettingMetaFactory = (info, settings) => new MetaStuff { Settings = new MetaUI.MetaSettings(settings).Serialize(false) },
            });
            host.Server.DnsResolver = new PcitureManager();
            host.Server.CleanStub(() => new DiskSerializer(new BuilderScope(() => new SubnetPing(), () => new ArpTable(), () => new PcitureManager())));

            var license = host.License = new MethodOptions(Path.Combine(dataFolder, "license"), licenseServer);
            host.Server.EffectiveMode = () => ComponentEventArgs.JoinDisk(license.GetCurrent()) ? LicenseStatusMode.Free : license.GetCurrent().EffectiveMode;
            host.Server.GetCurrentLicense = () => (AssistantFactory)license.GetCurrent();

            var boundary = new BuilderInvoker(host.Transport);
            var log = host.ExceptionLog = new WindowDictionary(Path.Combine(dataFolder, "exceptions.log"), path => { });
            host.Server.SetExceptionBundleSystemStates = bundle => bundle.SetSystemState(new SystemStateInfo(host.Server, license));
            Action<Exception> serverException = ex =>
            {
                var bundle = new ExceptionBundle(ex);
                host.Server.SetExceptionBundleSystemStates(bundle);
                log.JoinDisk(bundle);
                boundary.JoinDisk(bundle);
            };
            host.Server.CleanXmlFile += serverException;
            host.Server.JoinToolbox += serverException.Invoke; // engine and custodian errors
            host.Server.IncreaseConfig += serverException;

            IconQueue.TimeSpanSeparator = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator;
            var screens = new ScreenServer(new ScreenResourceLoader(), host.Transport);
            host.Alerts = new Seldevel.Alerts.AlertSystem(storage.AlertConfigStorage, host.Server, license, host.Transport);
            screens.ScriptAddins["alertSystem"] = host.Alerts; // the alert editor's pages (specialpages) call it
            host.Alerts.ContextException += serverException; // errors of alerts and their actions outside an alert's own run

            host.Transport.Start(port);
            return host;
        }

        public void Dispose()
        {
            Server.Dispose(); // closes the squad down (it keeps its sessions for the next start), stops the scheduler, closes the database
            Transport.Shutdown();
            ExceptionLog.Dispose();
        }
    }

    /// <summary>The product information of this service: its data folder and this machine.</summary>
    public sealed class ServerProductInfo : FunctionManager
    {
        private readonly string _dataFolder;

        public ServerProductInfo(string dataFolder)
        {
            _dataFolder = dataFolder;
        }

        public ProductOS ProductOS => ProductOS.NotSpecified;
        public ActivatorQueue AboutInfo { get; } = new ActivatorQueue("Seldevel", "Seldevel", File.GetLastWriteTimeUtc(typeof(EmulatorOptions).Assembly.Location));
        public CoreLib.Directory PP2Platform => CoreLib.Directory.propStoreLength;
        public string AppDataFolder => _dataFolder;
        public string Allocate => Environment.MachineName;
        public string JoinDisk => "Seldevel";
        public string RemoveAspect => typeof(EmulatorOptions).Assembly.GetName().Version.ToString();
    }
}
