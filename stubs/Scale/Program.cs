// Stand-in for the CS300 scale (the device): it sits on the far end of a serial line (one end of
// a socat pty pair) and answers the scale's serial protocol from the weight on its plate.
//   dotnet Scale.dll <port> <grams> [--checksum]
// Price records 01, 03, 04, 05 are answered with ACK, EOT ENQ with the weight (record 02, grams).
// A weight of 0 g or less (status 31) or over 15 kg (status 32) is refused with NAK, and the
// status request (record 08) gives the status (record 09). Record 20 switches the version display.
// With --checksum every price record is answered with a checksum request (record 11, status 2 and
// two random hex digits); a right checksum (record 10) gets ACK, a wrong one record 11 status 0.
using System.Text;

const byte EOT = 0x04, ENQ = 0x05, STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
const char ESC = '\u001b';

string path = args[0];
int grams = int.Parse(args[1]);
bool askCheckSum = args.Contains("--checksum");
string status = "00";
string expectedCheckSum = null;
var random = new Random();

using var line = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
Console.WriteLine($"scale on {path}: {grams} g on the plate");

void Send(string what, params byte[] bytes)
{
    line.Write(bytes);
    line.Flush();
    Console.WriteLine("sent " + what);
}

void SendRecord(string record) =>
    Send("record " + record.Replace(ESC, ' '), [STX, .. Encoding.Latin1.GetBytes(record), ETX]);

var frame = new List<byte>();
bool inRecord = false;
try
{
    int b, previous = -1;
    while ((b = line.ReadByte()) >= 0)
    {
        if (previous == EOT && b == ENQ)
        {
            Console.WriteLine("weight request");
            status = grams <= 0 ? "31" : grams > 15000 ? "32" : "00";
            if (status == "00") SendRecord($"02{ESC}0{ESC}{grams:D5}");
            else Send("NAK", NAK);
        }
        else if (previous == EOT && b == STX) { inRecord = true; frame.Clear(); }
        else if (inRecord && b == ETX) { inRecord = false; Answer(Encoding.Latin1.GetString(frame.ToArray())); }
        else if (inRecord) frame.Add((byte)b);
        previous = b;
    }
}
catch (IOException) { }

void Answer(string record)
{
    string[] fields = record.Split(ESC);
    Console.WriteLine("record " + string.Join(" ", fields));
    switch (fields[0])
    {
        case "01" or "03" or "04" or "05":
            if (!askCheckSum) { Send("ACK", ACK); break; }
            int left = random.Next(16), right = random.Next(16);
            expectedCheckSum = CheckSum(left, right);
            SendRecord($"11{ESC}2{left:X}{right:X}");
            break;
        case "10":
            bool accepted = fields.Length > 1 && string.Equals(fields[1], expectedCheckSum, StringComparison.OrdinalIgnoreCase);
            expectedCheckSum = null;
            if (accepted) Send("ACK", ACK);
            else SendRecord($"11{ESC}0");
            break;
        case "08":
            SendRecord($"09{ESC}{status}");
            break;
        case "20":
            Console.WriteLine("version display " + (fields[1] == "1" ? "on" : "off"));
            Send("ACK", ACK);
            break;
        default:
            status = "10";
            Send("NAK", NAK);
            break;
    }
}

// The checksum the scale expects: 16 message bits followed by their CRC-16 (generator
// x^16 + x^15 + x^10 + x^9 + x^7 + x^5 + x + 1); the message half is rotated left by the first
// hex digit it asked with, the CRC half right by the second, and the 32 bits go as 8 hex digits.
static string CheckSum(int left, int right)
{
    const int message = 0b1110101001100000, generator = 0b11000011010100011;
    int crc = message << 16;
    for (int i = 31; i >= 16; i--)
        if ((crc >> i & 1) != 0) crc ^= generator << (i - 16);
    crc &= 0xFFFF;
    int high = ((message << left) | (message >> (16 - left))) & 0xFFFF;
    int low = ((crc >> right) | (crc << (16 - right))) & 0xFFFF;
    return ((high << 16) | low).ToString("X8");
}
