using System.Diagnostics;
using System.IO.Ports;
using ZALVOLOR.CS300Communication;

// 003: weighs two items on the CS300 scale (price; price, tare and name), prints the kilograms and
// switches the scale's version display on and off. Given no port, it starts a socat pty pair with
// the scale's stand-in (stubs/Scale, 1.250 kg on its plate) on the far end. This build has no
// licence, so the library sends the scale a random price, as it does when unlicensed. The pty
// pair's folder is removed at the end.
static class ScaleExample
{
    public static void Run(string[] args)
    {
        Process socat = null, scale = null;
        string folder = null, port = args.Length > 0 ? args[0] : null;
        try
        {
            if (port == null)
            {
                folder = Directory.CreateTempSubdirectory("scale-example").FullName;
                port = Path.Combine(folder, "pos");
                string scalePort = Path.Combine(folder, "scale");
                socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={scalePort}");
                while (!File.Exists(port) || !File.Exists(scalePort)) Thread.Sleep(50);
                string standIn = Path.Combine(AppContext.BaseDirectory, "Scale.dll");
                scale = Process.Start(new ProcessStartInfo("dotnet", $"\"{standIn}\" \"{scalePort}\" 1250") { RedirectStandardOutput = true });
                var ready = new ManualResetEventSlim();
                scale.OutputDataReceived += (_, e) => { if (e.Data != null) { Console.WriteLine("  scale> " + e.Data); ready.Set(); } };
                scale.BeginOutputReadLine();
                ready.Wait(TimeSpan.FromSeconds(30));
            }
            using var serialPort = new SerialPort(port, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 2000 };
            serialPort.Open();
            var cs300 = new ScaleCS300 { SerialPort1 = serialPort };
            Console.WriteLine($"licence: {(new LicenseCheck().IsLicenseValid() ? "valid" : "not valid, the scale is sent a random price")}");
            Console.WriteLine($"item 1, price 12.34: {cs300.ReceiveQuantity(12.34m)} kg");
            Console.WriteLine($"item 2, price 5.60, tare 0.15, \"Apples\": {cs300.ReceiveQuantity(5.60m, 0.15m, "Apples")} kg");
            Console.WriteLine($"version display on: {cs300.VersionNumberOn()}");
            Console.WriteLine($"version display off: {cs300.VersionNumberOff()}");
        }
        finally
        {
            scale?.Kill();
            socat?.Kill();
            socat?.WaitForExit();
            if (folder != null) Directory.Delete(folder, true);
        }
    }
}
