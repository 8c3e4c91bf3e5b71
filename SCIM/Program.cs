/*
 * Starts the ASP.NET Core host with Startup and exposes process-wide static settings; HostName is
 * read from DNS once, when the Program type is initialized.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using SCIM;

namespace scim
{
    public class Program
    {
        public static bool IsHighAvailabilitySetup { get; set; }
        public static string SharedFolderPath { get; set; }
        public static string EncryptionKey { get; set; }
        public static string HostName { get; set; } = System.Net.Dns.GetHostName();

        public static void Main(string[] args)
        {
            // Blocks until the host shuts down.
            CreateHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// CreateDefaultBuilder loads appsettings.json, environment variables and the command-line
        /// args.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
    }
}
