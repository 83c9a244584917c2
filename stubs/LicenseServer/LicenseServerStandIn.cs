// A stand-in for the licence server (outside the project): it listens on loopback only and refuses every
// request. Each request gets a licence bundle that carries no signature, whose key is not OK and whose
// message says why, so the licence code refuses the key. Run: dotnet run --project stubs/LicenseServer [port]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LicenseServerStandIn
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        public const string RefusalMessage = "The license server refused this key.";

        readonly HttpListener listener = new HttpListener();

        public LicenseServerStandIn(int port)
        {
            Url = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(Url.ToString());
            listener.Start();
            Task.Run(Serve);
        }

        public Uri Url { get; }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                using (var reader = new StreamReader(context.Request.InputStream))
                    await reader.ReadToEndAsync();

                var answer = Encoding.UTF8.GetBytes("{\"SeldevelLicenseBundle\":{\"KeyOK\":false,\"Message\":\"" + RefusalMessage + "\"}}");
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = answer.Length;
                await context.Response.OutputStream.WriteAsync(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            using (var server = new LicenseServerStandIn(args.Length > 0 ? int.Parse(args[0]) : 8742))
            {
                Console.WriteLine("License server stand-in (refuses every key) on " + server.Url);
                Console.ReadLine();
            }
        }
    }
}
