/*
 * Starts the service. It loads PelreRex.ini, sets up Serilog to the console and a daily log file,
 * and initializes the SQL connection. It then builds a generic host that runs as a Windows service
 * or under systemd and hosts TaskManager. Other code reaches named HTTP clients and settings
 * through the static HttpClientFactory and Config. An exception thrown during startup or while the
 * host runs is logged as fatal and sets exit code 1.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PelreRex
{
    static class Program
    {
        public static IHttpClientFactory HttpClientFactory;

        /// <summary>
        /// The settings of PelreRex.ini, beside the program.
        /// </summary>
        public static IConfiguration Config;

        /// <summary>
        /// Each name becomes a named HttpClient, which tasks get from HttpClientFactory by that
        /// name.
        /// </summary>
        static readonly string[] _clientiHttp = ["digi", "cursv", "patch", "efact-desc", "efact-trim", "etransp-trim", "device", "edi", "mesaje-http", "sms", "mesaje-sms", "mesaje-upload", "mesaje-whatsapp", "plati"];

        static void Main(string[] args)
        {
            Config = new ConfigurationBuilder()
                .AddIniFile(Path.Combine(AppContext.BaseDirectory, "PelreRex.ini"), optional: true)
                .Build();
            // The logger is built before the try, so a failing Sql.Init or host start is still
            // logged; {Task} and {Societate} are read from each event's properties.
            Log.Logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Task} {Societate} {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "PelreRex-.log"), rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Task} {Societate} {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            try
            {
                Sql.Init(Config["server"]);
                Log.Information("Pornire PelreRex, server SQL '{server}'", Sql.Server);

                var host = Host.CreateDefaultBuilder(args)
                    .UseWindowsService()
                    .UseSystemd()
                    .UseSerilog()
                    .ConfigureServices(services =>
                    {
                        foreach (var client in _clientiHttp)
                        {
                            services.AddHttpClient(client);
                        }
                        services.AddHostedService<TaskManager>();
                    })
                    .Build();
                // Taken after Build but before Run, which starts TaskManager.
                HttpClientFactory = host.Services.GetRequiredService<IHttpClientFactory>();
                host.Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "PelreRex s-a oprit: {V}", ex.Message);
                Environment.ExitCode = 1;
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }
    }
}
