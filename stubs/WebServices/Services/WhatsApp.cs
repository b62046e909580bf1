// Stand-in for the WhatsApp gateway PelreRex's WAP worker (TaskMesajeWhatsApp) posts to, at
// whatsapp.gateway.example: POST /send-message (JSON PhoneNumber, AlertText, CustomerCode,
// VerificationKey, BusinessName) and POST /send-media-message (the same fields as multipart form parts,
// files under "Files"). A message needs a customer code with a verification key (else 401 "Invalid
// verification key"), a number of 10 to 12 digits and a text; a file must be an image, PDF, audio,
// video or text file of at most 16 MB (else 415 "Unsupported media type or size exceeds the limit").
// Each message taken is kept, its files under the data folder, and answered "Message send initiated"
// or "Media message send initiated"; GET /_received lists them.
namespace WebServices.Services;

sealed class WhatsApp : IService
{
    const string Host = "whatsapp.gateway.example";
    const int MaxFile = 16 * 1024 * 1024;

    readonly List<object> _sent = [];

    public void Register(Registry registry)
    {
        registry.Map(Host, "/_received", q => Response.Json(_sent));
        registry.Map(Host, "/send-message", q =>
        {
            var j = q.Json();
            string F(string name) => j.TryGetProperty(name, out var p) ? p.GetString() ?? "" : "";
            return Send(registry, F("PhoneNumber"), F("AlertText"), F("CustomerCode"), F("VerificationKey"), F("BusinessName"), [], "Message send initiated");
        });
        registry.Map(Host, "/send-media-message", q =>
        {
            var parts = q.Parts();
            string F(string name) => parts.FirstOrDefault(p => p.Name == name)?.Text ?? "";
            return Send(registry, F("PhoneNumber"), F("AlertText"), F("CustomerCode"), F("VerificationKey"), F("BusinessName"),
                parts.Where(p => p.Name == "Files").ToList(), "Media message send initiated");
        });
    }

    Response Send(Registry registry, string phone, string text, string customer, string key, string business, List<Part> files, string initiated)
    {
        if (string.IsNullOrWhiteSpace(customer) || string.IsNullOrWhiteSpace(key))
            return Response.Code(401, "Invalid verification key");
        if (phone.Length is < 10 or > 12 || !phone.All(char.IsAsciiDigit))
            return Response.Code(400, $"Invalid phone number '{phone}'");
        if (string.IsNullOrWhiteSpace(text))
            return Response.Code(400, "Empty message");
        var type = (Part f) => f.Headers.GetValueOrDefault("Content-Type", "");
        if (files.Any(f => f.Data.Length > MaxFile || !(new[] { "image/", "audio/", "video/", "text/", "application/pdf" }).Any(type(f).StartsWith)))
            return Response.Code(415, "Unsupported media type or size exceeds the limit");
        var id = _sent.Count + 1;
        _sent.Add(new
        {
            id, phone, text, customer, business, time = DateTime.Now,
            files = files.Select(f => new { name = f.FileName, type = type(f), size = f.Data.Length, file = registry.Save(Host, $"/media/{id}/{f.FileName}", f.Data) }).ToList(),
        });
        return Response.Json(new { id, message = initiated });
    }
}
