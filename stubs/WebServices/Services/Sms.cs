// Stand-in for the SMS providers PelreRex's SMS worker (TaskMesajeSms) sends through, each in the form
// the worker calls it: secure.smslink.ro (GET connection_id, password, to, message), www.3sms.ro (POST
// user, pass in the query, a form field per number holding the text), ro.sopranodesign.com (GET
// .../servlet/sendmsg username, password, destination, text) and api.sendsms.ro (GET .../json
// action=message_send, username, password, to, from, text; answers JSON). A message needs a user, a
// password, a number of 10 to 12 digits and a text; each one taken gets an id and is kept, and
// GET /_received on the provider's host lists what it took.
namespace WebServices.Services;

sealed class Sms : IService
{
    readonly List<(string Host, object Sms)> _sent = [];

    public void Register(Registry registry)
    {
        Map(registry, "secure.smslink.ro", q => Text(Send(q, q.Query.GetValueOrDefault("connection_id"), q.Query.GetValueOrDefault("password"), "", q.Query.GetValueOrDefault("to"), q.Query.GetValueOrDefault("message"))));
        Map(registry, "ro.sopranodesign.com", q => Text(Send(q, q.Query.GetValueOrDefault("username"), q.Query.GetValueOrDefault("password"), "", q.Query.GetValueOrDefault("destination"), q.Query.GetValueOrDefault("text"))));
        Map(registry, "www.3sms.ro", q => Text(string.Join("\n",
            q.Form().Select(f => f.Key + ": " + Send(q, q.Query.GetValueOrDefault("user"), q.Query.GetValueOrDefault("pass"), "", f.Key, f.Value)))));
        Map(registry, "api.sendsms.ro", q =>
        {
            if (q.Query.GetValueOrDefault("action") != "message_send") return Response.Json(new { status = -1, message = "Unknown action" }, 400);
            var r = Send(q, q.Query.GetValueOrDefault("username"), q.Query.GetValueOrDefault("password"), q.Query.GetValueOrDefault("from") ?? "", q.Query.GetValueOrDefault("to"), q.Query.GetValueOrDefault("text"));
            return r.StartsWith("OK") ? Response.Json(new { status = 1, message = "Sent", details = r[3..] }) : Response.Json(new { status = -1, message = r }, 400);
        });
    }

    void Map(Registry registry, string host, Func<Request, Response> send) =>
        registry.Map(host, "/", q => q.Path == "/_received" ? Response.Json(_sent.Where(s => s.Host == host).Select(s => s.Sms)) : send(q));

    static Response Text(string answer) => Response.Text(answer, answer.Contains("ERROR") ? 400 : 200);

    /// <summary>"OK id" when the message is taken, else "ERROR reason".</summary>
    string Send(Request q, string? user, string? password, string from, string? to, string? text)
    {
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
            return "ERROR user and password are required";
        if (to == null || to.Length is < 10 or > 12 || !to.All(char.IsAsciiDigit))
            return $"ERROR invalid number '{to}'";
        if (string.IsNullOrWhiteSpace(text))
            return "ERROR empty message";
        var id = _sent.Count + 1;
        _sent.Add((q.Host, new { id, user, from, to, text, time = DateTime.Now }));
        return "OK " + id;
    }
}
