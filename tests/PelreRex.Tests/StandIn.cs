using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using PelreRex;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SqlServerStandIn;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// Shared by the PelreRex tests: the SQL Server stand-in on a free port with the schema of 006_PelreRex/sql
/// (every *.sql, in name order), Sql.Init pointed at it, and PelreRex's log (Serilog) collected in Events.
/// Sql keeps its connection string for the whole process, so every test class uses this one fixture
/// through [Collection("PelreRex")].
/// </summary>
public sealed class StandIn : IDisposable, ILogEventSink
{
    public readonly Server Server;
    public readonly ConcurrentQueue<LogEvent> Events = new();
    readonly StringWriter _errors = new();

    public StandIn()
    {
        Server = new Server(Directory.CreateTempSubdirectory("pelrerex-tests-").FullName) { Log = _errors };
        foreach (var script in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sql"), "*.sql").Order())
            if (!Server.RunScript(script)) throw new InvalidOperationException(_errors.ToString());
        Server.Start(0);
        Sql.Init($"127.0.0.1,{Server.Port}");
        Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(this).CreateLogger();
    }

    /// <summary>Runs T-SQL (batches split on GO) for a test's own data; throws on an error.</summary>
    public void Exec(string tsql)
    {
        if (!Server.RunText(tsql)) throw new InvalidOperationException(_errors.ToString());
    }

    /// <summary>A company database's objects: sql/societate/00_societate.sql, then the group scripts named (none: 00 alone).</summary>
    public static string Societate(params string[] scripturi) =>
        string.Join("\nGO\n", new[] { "00_societate.sql" }.Concat(scripturi).Select(s => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", "societate", s))));

    /// <summary>The rendered log messages, optionally only those of one task ("PRC name").</summary>
    public List<string> Messages(string task = null, LogEventLevel min = LogEventLevel.Verbose) =>
        [.. Events.Where(e => e.Level >= min && (task == null || e.Properties.TryGetValue("Task", out var t) && t.ToString() == $"\"{task}\"")).Select(e => e.RenderMessage())];

    public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);

    /// <summary>PelreRex's HTTP clients for a job that must reach no outside service: each request is kept in the list and refused.</summary>
    public static List<Uri> NoWeb()
    {
        var cereri = new List<Uri>();
        Program.HttpClientFactory = new ServiceCollection().AddHttpClient().ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => new Refuz(cereri)))
            .BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return cereri;
    }

    sealed class Refuz(List<Uri> cereri) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            lock (cereri) cereri.Add(request.RequestUri!);
            throw new HttpRequestException("no outside service here");
        }
    }

    public void Dispose()
    {
        Log.CloseAndFlush();
        Server.Dispose();
    }
}

[CollectionDefinition("PelreRex")]
public class PelreRexCollection : ICollectionFixture<StandIn>;
