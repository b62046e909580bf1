// Stand-in for the outside web services: the registry that maps host and path to the handler of a
// service. Each file under Services/ holds one class implementing IService; the proxy finds them all
// at start and calls Register once. Handlers run one at a time, so they keep plain collections.
namespace WebServices;

public interface IService
{
    void Register(Registry registry);
}

public sealed class Registry(string? data)
{
    readonly List<(string Host, string Path, Func<Request, Response> Handler)> _routes = [];

    /// <summary>The data folder (uploads kept as files), or null when state stays in memory only.</summary>
    public string? Data { get; } = data;

    /// <summary>Answers requests for the host ("*" for any) whose path starts with path; the longest path wins.</summary>
    public void Map(string host, string path, Func<Request, Response> handler) => _routes.Add((host, path, handler));

    /// <summary>Keeps bytes under Data/host/path and returns the file's path; null without a data folder.</summary>
    public string? Save(string host, string path, byte[] bytes)
    {
        if (Data == null) return null;
        var relative = string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".." && s != "."));
        var file = System.IO.Path.Combine(Data, host, relative.Length == 0 || path.EndsWith('/') ? relative + "/index" : relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    internal Response Answer(Request q)
    {
        var route = _routes
            .Where(r => (r.Host == "*" || r.Host.Equals(q.Host, StringComparison.OrdinalIgnoreCase)) && q.Path.StartsWith(r.Path, StringComparison.Ordinal))
            .OrderByDescending(r => r.Path.Length).ThenBy(r => r.Host == "*")
            .FirstOrDefault();
        Response answer;
        if (route.Handler == null)
            answer = Response.Code(404, $"No stand-in answers {q.Method} {q.Url}");
        else
            try
            {
                lock (this) answer = route.Handler(q);
            }
            catch (Exception ex)
            {
                answer = Response.Code(500, ex.ToString());
            }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {q.Method} {q.Url} -> {answer.Status}{(route.Handler == null ? " (no handler)" : "")}");
        return answer;
    }
}
