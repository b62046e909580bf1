// Stand-in for the fiscal printer: serves the device's HTTP command interface on 127.0.0.1 so that
// VelleLia's FisCatRequest can run here. Usage: dotnet run --project stubs/FiscalPrinter -- [port]
using FiscalPrinter;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
using var server = Server.Start(port);
Console.WriteLine($"fiscal printer stand-in listening on http://127.0.0.1:{port}/ (Ctrl+C stops it)");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
