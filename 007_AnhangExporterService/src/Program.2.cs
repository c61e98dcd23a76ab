using License.Library;
using Serilog;
using Serilog.Events;
using System.Runtime.Versioning;
using System.IO;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AnhangExporter.Service
{
    [SupportedOSPlatform("windows")]
    public class Program
    {
        public static IConfigurationRoot Configuration { get; set; }

        /// <summary>
        /// Der Manager Zugriff
        /// </summary>
        internal static Manager _manager;
        public static void Main(string[] args)
        {
            Manager.RegistryBase = Microsoft.Win32.Registry.LocalMachine;
            _manager = new Manager("AnhangExporter-License", new string[] { "SOFTWARE" });

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            IConfigurationBuilder builder = new ConfigurationBuilder()
            .SetBasePath(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location))
            .AddJsonFile("appsettings.json", true, true);
            Configuration = builder.Build();

            CreateHostBuilder(args).Build().Run();
        }


        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<Worker>();
                    services.Configure<ServiceConfig>(Configuration.GetSection("ServiceConfig"));
                });
        }
    }
}
