// Stand-in for a price-check terminal (the device): it connects to the service's port, sends each scanned barcode as
// STX code ETX and shows the answer up to ETX. Of the answer's ESC commands, ESC $ starts the text (lines split by CR),
// ESC B (alignment) and ESC . (font) take one character each; the text after them is shown as it is.
using System.Net.Sockets;
using System.Text;

namespace TcpDevices;

public sealed class PriceChecker : IDisposable
{
    private const char ESC = '\u001b';
    private readonly TcpClient client = new() { NoDelay = true };

    /// <summary>The last answer as it came, with its ESC commands.</summary>
    public string LastAnswer { get; private set; }

    public static async Task<PriceChecker> ConnectAsync(string host, int port)
    {
        var checker = new PriceChecker();
        await checker.client.ConnectAsync(host, port);
        return checker;
    }

    /// <summary>Scans a barcode and returns the lines on the display (none when no answer came).</summary>
    public async Task<string[]> ScanAsync(string code)
    {
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(DoorController.STX + code + DoorController.ETX));
        LastAnswer = await DoorController.ReadFrameAsync(stream, TimeSpan.FromSeconds(10));
        return Display(LastAnswer);
    }

    public static string[] Display(string answer)
    {
        var text = new StringBuilder();
        foreach (var part in answer.TrimEnd(DoorController.ETX).Split(ESC))
        {
            if (part == "") continue;
            text.Append(part[0] == '$' ? part[1..] : part.Length > 2 ? "\r" + part[2..] : "");
        }
        return text.ToString().Split('\r', StringSplitOptions.RemoveEmptyEntries);
    }

    public void Dispose() => client.Dispose();
}
