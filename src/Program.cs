/*
 * Builds and runs the identity server's web host, either as a Windows service or as a console
 * process. Main can first attach a console window when started with "--console", then builds the
 * host from CreateHostBuilder and runs it until shutdown. CreateHostBuilder picks the content
 * root, layers the JSON, environment and command-line configuration sources, plugs in Autofac as
 * the service container, Kestrel settings and the Startup class, and wires Serilog logging to both
 * the console and daily rolling log files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autofac.Extensions.DependencyInjection;
using Ixdalin.Ace.Hosting.Constants;
using Ixdalin.Ace.IdentityServer.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

namespace Ixdalin.Ace.IdentityServer
{
    public static class Program
    {
        [DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
        private static extern bool AllocConsole();

        public static Task Main(string[] args)
        {
            // The console must exist before the host is built, so that console output written
            // while the host starts up has somewhere to go.
            if (args.Contains("--console"))
            {
                ConfigureConsole();
            }

            var host = CreateHostBuilder(args).Build();
            return host.RunAsync();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // A service's working directory need not be its install folder, so under the service
            // manager the content root is taken from the running executable's folder instead;
            // otherwise the current directory is used.
            var contentRootPath = Directory.GetCurrentDirectory();

            if (WindowsServiceHelpers.IsWindowsService())
            {
                var processModule = Process.GetCurrentProcess().MainModule;
                contentRootPath = Path.GetDirectoryName(processModule.FileName);
            }
            else
            {
                try
                {
                    // Reading the window height throws when no console is attached, which sends
                    // control to the catch before the title is set.
                    int test = Console.WindowHeight;
                    Console.Title = "Ixdalin.Ace.IdentityServer";
                }
                catch
                {
                    Console.WriteLine("Console title cannot be set");
                }
            }

            // The environment name falls back to "Production" when ASPNETCORE_ENVIRONMENT is not
            // set.
            return Host.CreateDefaultBuilder(args)
                .UseEnvironment(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production")
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureWebHostDefaults(config =>
                {
                    config.ConfigureKestrel(options => ConfigureHost.ConfigureKestrel(options))
                        .UseStartup<Startup>();
                })
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    // Sources added later override earlier ones for the same key, so the final
                    // order is: appsettings.json, then any extension files, then the environment
                    // file, then appsettings.User.json, then environment variables, and
                    // command-line arguments last.
                    config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

                    // Add all extension-settings
                    var extensions = Directory.EnumerateFiles(contentRootPath, "appsettings.Extension.*.json");
                    // Extension files are found in the content root folder chosen above, so a
                    // service picks them up from its executable's folder.
                    foreach (var extension in extensions)
                    {
                        config.AddJsonFile(extension, optional: true, reloadOnChange: true);
                        Console.WriteLine("Adding extension-file: " + extension);
                    }

                    config.AddJsonFile($"appsettings.{hostingContext.HostingEnvironment.EnvironmentName}.json", optional: true, reloadOnChange: true)
                          .AddJsonFile("appsettings.User.json", optional: true, reloadOnChange: true)
                          .AddEnvironmentVariables()
                          .AddCommandLine(args);
                })
                .UseWindowsService()
                .UseContentRoot(contentRootPath)
                .UseSerilog(Startup.ConfigureLogging)
                .UseSerilog(
                     (hostContext, loggerConfiguration) =>
                     {
                         // Console lines show only the time, while file lines carry the full date,
                         // milliseconds and time-zone offset. Files roll over daily or on reaching
                         // 100,000,000 bytes, whichever comes first, with the rolling date
                         // inserted between the "-" and ".log", and only the 7 newest files are
                         // kept.
                         loggerConfiguration
                             .ReadFrom.Configuration(hostContext.Configuration) // Read configuration
                             .Enrich.FromLogContext()
                             .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                             .WriteTo.File(
                                 PathConstants.LogPath + "/" + hostContext.HostingEnvironment.ApplicationName + "-.log",
                                 outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                 fileSizeLimitBytes: 100000000,
                                 rollingInterval: RollingInterval.Day,
                                 rollOnFileSizeLimit: true,
                                 retainedFileCountLimit: 7);
                     });
        }

        /// <summary>
        /// Create a debug console window.
        /// </summary>
        private static void ConfigureConsole()
        {
            // If no console is attached to the process we need to allocate a console.
            AllocConsole();
        }
    }
}
