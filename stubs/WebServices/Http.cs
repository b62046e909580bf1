// Stand-in for the outside web services: HTTP/1.1 as .NET's HttpClient speaks it. Reads a request
// (absolute or origin form, Content-Length or chunked body, Expect: 100-continue) and writes a response.
using System.Net;
using System.Text;
using System.Text.Json;

namespace WebServices;

/// <summary>Buffered line and byte reader over a connection.</summary>
sealed class HttpReader(Stream stream)
{
    readonly byte[] _buf = new byte[16384];
    int _pos, _len;

    async ValueTask<bool> Fill()
    {
        _pos = 0;
        _len = await stream.ReadAsync(_buf);
        return _len > 0;
    }

    public async Task<string?> ReadLine()
    {
        var line = new MemoryStream();
        while (true)
        {
            if (_pos == _len && !await Fill())
                return line.Length == 0 ? null : Encoding.Latin1.GetString(line.ToArray());
            var b = _buf[_pos++];
            if (b == '\n')
                return Encoding.Latin1.GetString(line.ToArray()).TrimEnd('\r');
            line.WriteByte(b);
        }
    }

    public async Task Read(int n, Stream to)
    {
        while (n > 0)
        {
            if (_pos == _len && !await Fill()) throw new EndOfStreamException();
            var k = Math.Min(n, _len - _pos);
            to.Write(_buf, _pos, k);
            _pos += k;
            n -= k;
        }
    }
}

/// <summary>One part of a multipart/form-data body.</summary>
public sealed record Part(Dictionary<string, string> Headers, string? Name, string? FileName, byte[] Data)
{
    public string Text => Encoding.UTF8.GetString(Data);
}

public sealed class Request
{
    public string Method { get; private init; } = "";
    /// <summary>"http" or "https" (reached through CONNECT).</summary>
    public string Scheme { get; private init; } = "http";
    public string Host { get; private init; } = "";
    public int Port { get; private init; }
    /// <summary>The path, unescaped, without the query.</summary>
    public string Path { get; private init; } = "/";
    /// <summary>The query string as sent, without '?'.</summary>
    public string RawQuery { get; private init; } = "";
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[] Body { get; private set; } = [];

    public string BodyText => Encoding.UTF8.GetString(Body);
    public string? Header(string name) => Headers.GetValueOrDefault(name);
    public Dictionary<string, string> Query => ParseForm(RawQuery);
    public Dictionary<string, string> Form() => ParseForm(BodyText);
    public JsonElement Json() => JsonDocument.Parse(Body).RootElement;
    public string Url => $"{Scheme}://{Host}:{Port}{Path}{(RawQuery.Length > 0 ? "?" + RawQuery : "")}";

    static Dictionary<string, string> ParseForm(string s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            d[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
        }
        return d;
    }

    /// <summary>Reads the next request; null at the end of the connection. Inside a tunnel the host comes from CONNECT.</summary>
    internal static async Task<Request?> Read(HttpReader r, Stream s, string scheme, string? tunnelHost, int tunnelPort)
    {
        string? line;
        do line = await r.ReadLine(); while (line == "");
        if (line == null) return null;
        var words = line.Split(' ');
        if (words.Length < 3) throw new InvalidDataException("Bad request line: " + line);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (!string.IsNullOrEmpty(line = await r.ReadLine()))
        {
            var c = line.IndexOf(':');
            if (c <= 0) continue;
            var (name, value) = (line[..c].Trim(), line[(c + 1)..].Trim());
            headers[name] = headers.TryGetValue(name, out var old) ? old + ", " + value : value;
        }

        var target = words[1];
        string authority;
        if (words[0] == "CONNECT")
            (authority, target) = (target, "/");
        else if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            scheme = target[..target.IndexOf(':')].ToLowerInvariant();
            var rest = target[(target.IndexOf("//") + 2)..];
            var slash = rest.IndexOf('/');
            (authority, target) = slash < 0 ? (rest, "/") : (rest[..slash], rest[slash..]);
        }
        else
            authority = tunnelHost != null ? $"{tunnelHost}:{tunnelPort}" : headers.GetValueOrDefault("Host", "");
        var (host, port) = SplitAuthority(authority, scheme == "https" ? 443 : 80);
        var q = target.IndexOf('?');
        var req = new Request
        {
            Method = words[0].ToUpperInvariant(),
            Scheme = scheme,
            Host = host,
            Port = port,
            Path = Uri.UnescapeDataString(q < 0 ? target : target[..q]),
            RawQuery = q < 0 ? "" : target[(q + 1)..],
        };
        foreach (var h in headers) req.Headers[h.Key] = h.Value;
        if (req.Method == "CONNECT") return req;

        if (headers.GetValueOrDefault("Expect", "").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            await s.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray());
        var body = new MemoryStream();
        if (headers.GetValueOrDefault("Transfer-Encoding", "").Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            while (true)
            {
                var size = Convert.ToInt32((await r.ReadLine() ?? "0").Split(';')[0].Trim(), 16);
                if (size == 0) break;
                await r.Read(size, body);
                await r.ReadLine();
            }
            while (!string.IsNullOrEmpty(await r.ReadLine())) { }
        }
        else if (int.TryParse(headers.GetValueOrDefault("Content-Length"), out var length))
            await r.Read(length, body);
        req.Body = body.ToArray();
        return req;
    }

    internal static (string Host, int Port) SplitAuthority(string authority, int defaultPort)
    {
        var end = authority.StartsWith('[') ? authority.IndexOf(']') + 1 : 0;
        var c = authority.IndexOf(':', end);
        var host = (c < 0 ? authority : authority[..c]).Trim('[', ']');
        return (host, c < 0 ? defaultPort : int.Parse(authority[(c + 1)..]));
    }

    /// <summary>The parts of a multipart body, as MultipartFormDataContent sends them.</summary>
    public List<Part> Parts()
    {
        var type = Header("Content-Type") ?? "";
        var b = type.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("No multipart boundary in " + type);
        var delimiter = Encoding.ASCII.GetBytes("--" + b["boundary=".Length..].Trim('"'));
        var parts = new List<Part>();
        var at = Body.AsSpan().IndexOf(delimiter);
        while (at >= 0)
        {
            var start = at + delimiter.Length;
            if (Body.AsSpan(start).StartsWith("--"u8)) break;
            start += 2; // CRLF after the delimiter
            var next = Body.AsSpan(start).IndexOf(delimiter);
            if (next < 0) break;
            var part = Body.AsSpan(start, next - 2); // CRLF before the next delimiter
            var split = part.IndexOf("\r\n\r\n"u8);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in Encoding.UTF8.GetString(part[..Math.Max(split, 0)]).Split("\r\n"))
                if (h.IndexOf(':') is var c and > 0) headers[h[..c].Trim()] = h[(c + 1)..].Trim();
            var disposition = headers.GetValueOrDefault("Content-Disposition", "").Split(';')
                .Select(p => p.Trim().Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].ToLowerInvariant(), p => p[1].Trim('"'));
            // filename* is decoded by UnescapeDataString as UTF-8 whatever charset precedes the
            // two apostrophes, whereas RFC 8187 lets the value name ISO-8859-1 instead.
            var fileName = disposition.TryGetValue("filename*", out var star)
                ? Uri.UnescapeDataString(star[(star.IndexOf("''") + 2)..])
                : disposition.GetValueOrDefault("filename");
            parts.Add(new Part(headers, disposition.GetValueOrDefault("name"), fileName, part[(split + 4)..].ToArray()));
            at = start + next;
        }
        return parts;
    }
}

public sealed class Response
{
    public int Status { get; init; } = 200;
    public string ContentType { get; init; } = "text/plain; charset=utf-8";
    public byte[] Body { get; init; } = [];
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static Response Text(string text, int status = 200, string type = "text/plain; charset=utf-8") =>
        new() { Status = status, ContentType = type, Body = Encoding.UTF8.GetBytes(text) };
    public static Response Json(object value, int status = 200) =>
        new() { Status = status, ContentType = "application/json; charset=utf-8", Body = JsonSerializer.SerializeToUtf8Bytes(value) };
    public static Response Bytes(byte[] body, string type = "application/octet-stream", int status = 200) =>
        new() { Status = status, ContentType = type, Body = body };
    public static Response Code(int status, string text = "") => Text(text, status);

    internal async Task Write(Stream s, bool head)
    {
        // The reason phrase is the HttpStatusCode enum name, as in "HTTP/1.1 404 NotFound", or the
        // bare number for a code the enum lacks. A standard server writes "Not Found"; HttpClient
        // ignores the phrase.
        var sb = new StringBuilder($"HTTP/1.1 {Status} {(HttpStatusCode)Status}\r\n");
        // Content-Length is written for every status, including 204 with an empty body, where RFC
        // 9110 says a server must not send it.
        sb.Append($"Content-Type: {ContentType}\r\nContent-Length: {Body.Length}\r\n");
        foreach (var h in Headers) sb.Append($"{h.Key}: {h.Value}\r\n");
        sb.Append("\r\n");
        await s.WriteAsync(Encoding.Latin1.GetBytes(sb.ToString()));
        if (!head) await s.WriteAsync(Body);
        await s.FlushAsync();
    }
}
