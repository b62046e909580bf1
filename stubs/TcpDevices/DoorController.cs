// Stand-in for a hotel door controller (the device): it takes the service's commands on its port (27016), one frame
// STX command ETX per connection, and answers STX 00 ETX (00: done), or STX 00 version ETX to the version command VER.
// It sends its door events to the service (port 27015) as STX event ETX and reads the service's acknowledgment up to ETX.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TcpDevices;

public sealed class DoorController : IDisposable
{
    public const char STX = '\u0002', ETX = '\u0003';
    private readonly TcpListener listener;
    private readonly string version;
    private readonly Action<string> show;

    /// <summary>The commands taken, without their framing, in the order they came.</summary>
    public ConcurrentQueue<string> Commands { get; } = new();

    private DoorController(int port, string version, Action<string> show)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        this.version = version;
        this.show = show ?? (_ => { });
    }

    public static DoorController Start(int port = 27016, string version = "1.0", Action<string> show = null)
    {
        var controller = new DoorController(port, version, show);
        controller.listener.Start();
        _ = controller.Loop();
        return controller;
    }

    private async Task Loop()
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Serve(client);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                string frame = await ReadFrameAsync(stream, TimeSpan.FromSeconds(1));
                if (frame == "") return;
                string command = frame.Trim(STX, ETX);
                Commands.Enqueue(command);
                string answer = STX + "00" + (command == "VER" ? version : "") + ETX;
                await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));
                show($"command {Visible(frame)} -> answered {Visible(answer)}");
                // the service closes the connection once it has the answer
                await ReadFrameAsync(stream, TimeSpan.FromSeconds(3));
            }
            catch (IOException) { }
        }
    }

    /// <summary>Sends one door event to the service and returns its acknowledgment ("" when it gave none).</summary>
    public static async Task<string> SendEventAsync(string doorEvent, string host = "127.0.0.1", int port = 27015)
    {
        using var client = new TcpClient { NoDelay = true };
        await client.ConnectAsync(host, port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(STX + doorEvent + ETX));
        return await ReadFrameAsync(stream, TimeSpan.FromSeconds(10));
    }

    /// <summary>Bytes up to ETX, the peer closing, or a pause of the given length.</summary>
    public static async Task<string> ReadFrameAsync(Stream stream, TimeSpan pause)
    {
        var bytes = new List<byte>();
        var buffer = new byte[512];
        while (true)
        {
            using var timeout = new CancellationTokenSource(pause);
            int n;
            try { n = await stream.ReadAsync(buffer, timeout.Token); }
            catch (OperationCanceledException) { break; }
            if (n == 0) break;
            bytes.AddRange(buffer.Take(n));
            if (bytes[^1] == ETX) break;
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    public static string Visible(string frame) => frame.Replace(STX.ToString(), "<STX>").Replace(ETX.ToString(), "<ETX>").Replace("\u001b", "<ESC>").Replace("\r", "<CR>");

    public void Dispose() => listener.Stop();
}
