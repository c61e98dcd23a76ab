/*
 * Prepares process-wide state and then runs the generic host as a Windows service. It sets the
 * registry base, creates the static Manager and registers code-page encodings. It then loads
 * appsettings.json into the static Configuration. This must happen before CreateHostBuilder runs,
 * because its ConfigureServices lambda reads Configuration. The host runs two hosted services,
 * binds ServiceConfig and registers IErrorHandler as a singleton.
 */
using License.Library;
using Serilog;
using System;
using System.IO;
using System.Text;
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using AnhangExporter.Core.ErrorHandling;

#pragma warning disable CA1416 // Validate platform compatibility

namespace AnhangExporter.Service
{
    [SupportedOSPlatform("windows")]
    public class Program
    {
        internal static Manager _manager;
 
        public static IConfigurationRoot Configuration { get; set; }

        public static void Main(string[] args)
        {
            // Assigned before the Manager is constructed, so the instance is created with
            // LocalMachine already in place.
            Manager.RegistryBase = Microsoft.Win32.Registry.LocalMachine;
            _manager = new Manager("AnhangExporter-License", ["SOFTWARE"])
            {
                UpgradeLockFromMajor = 5,
            };
            // Makes code-page encodings such as Windows-1252 available through
            // Encoding.GetEncoding, which otherwise knows only a small built-in set.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Uses the executable's folder, falling back to AppDomain.BaseDirectory, so
            // appsettings.json is found next to the binaries whatever the current directory is.
            var baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.BaseDirectory)
                          ?? AppDomain.CurrentDomain.BaseDirectory;
            var builder = new ConfigurationBuilder()
                .SetBasePath(baseDir)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
            Configuration = builder.Build();

            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureServices((hostContext, services) =>
            {
                services.AddHostedService<Worker>();
                services.AddHostedService<AnhangExporter.Core.ErrorHandling.ErrorMonitor>();
                // Binds the ServiceConfig section. Any key it lacks keeps the class defaults, for
                // example WorkerCount 1.
                services.Configure<ServiceConfig>(Configuration.GetSection("ServiceConfig"));
                services.AddSingleton<IErrorHandler, IntelligentErrorHandler>();
            });
    }
}
