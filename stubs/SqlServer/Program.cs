// Stand-in for SQL Server: a TDS endpoint on 127.0.0.1 that runs the T-SQL it receives on SQLite files
// (one per database). It is no database engine of its own; it runs what the project sends.
// Usage: dotnet run --project stubs/SqlServer -- --port 1433 --data <folder> [script.sql …]
using SqlServerStandIn;

int port = 1433;
string data = "data";
var scripts = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--data") data = args[++i];
    else scripts.Add(args[i]);
}
using var server = new Server(data);
foreach (var s in scripts) server.RunScript(s);
server.Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, data in {server.DataDir}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
