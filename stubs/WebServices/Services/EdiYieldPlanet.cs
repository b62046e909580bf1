// Stand-in for YieldPlanet's channel manager XML service (POST https://secure.yieldplanet.com/XmlServices/
// ChannelManager/v3.6.asmx), as PelreRex's TaskImportEdi calls it (ChannelManager-Disponibilitate and
// -Rezervari). The SOAP body holds one call in namespace "XmlServices" with a <request> carrying Login:
//   SetRate (DateFrom, DateTill, RoomId, Rate, Availability): keeps the room's rate and availability for
//     each day, in <data>/secure.yieldplanet.com/rates/<Login>/<RoomId>.txt (lines "date rate availability");
//   GetOrders: answers the hotel's bookings not yet confirmed, held as <Order> files in
//     <data>/secure.yieldplanet.com/orders/<Login>/ (each with its OrderId);
//   ConfirmOrders (OrderId…): moves those bookings to orders/<Login>/confirmed/.
// Each answer is <{Call}Response><{Call}Result><Status><Success/><ErrorMsg/></Status>…</…>.
using System.Globalization;
using System.Xml.Linq;

namespace WebServices.Services;

sealed class EdiYieldPlanet : IService
{
    static readonly XNamespace Ns = "XmlServices";
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public void Register(Registry registry) =>
        registry.Map("secure.yieldplanet.com", "/XmlServices/ChannelManager/", q => Answer(registry, q));

    static Response Answer(Registry registry, Request q)
    {
        XElement call;
        try
        {
            call = XDocument.Parse(q.BodyText).Descendants().First(e => e.Name.Namespace == Ns && e.Element(Ns + "request") != null);
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException)
        {
            return Response.Text("The request is not a channel manager call: " + ex.Message, 400);
        }
        var request = call.Element(Ns + "request")!;
        string Value(string name) => request.Element(Ns + name)?.Value.Trim() ?? "";
        var login = Path.GetFileName(Value("Login"));
        if (login == "" || registry.Data == null)
            return Result(call.Name.LocalName, "Login missing or unknown");
        var root = Path.Combine(registry.Data, q.Host);
        var orders = Path.Combine(root, "orders", login);

        switch (call.Name.LocalName)
        {
            case "SetRate":
                if (!DateTime.TryParse(Value("DateFrom"), CultureInfo.InvariantCulture, out var from) || !DateTime.TryParse(Value("DateTill"), CultureInfo.InvariantCulture, out var till) || till < from)
                    return Result("SetRate", "DateFrom/DateTill missing or out of order");
                if (Value("RoomId") == "")
                    return Result("SetRate", "RoomId missing");
                var file = Path.Combine(root, "rates", login, Path.GetFileName(Value("RoomId")) + ".txt");
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var days = (File.Exists(file) ? File.ReadAllLines(file) : []).Select(l => l.Split(' ')).ToDictionary(p => p[0], p => string.Join(' ', p[1..]));
                for (var d = from.Date; d <= till.Date; d = d.AddDays(1))
                    days[d.ToString("yyyy-MM-dd")] = $"{Value("Rate")} {Value("Availability")}";
                File.WriteAllLines(file, days.OrderBy(x => x.Key).Select(x => $"{x.Key} {x.Value}"));
                return Result("SetRate", null);
            case "GetOrders":
                var held = Directory.Exists(orders) ? Directory.GetFiles(orders).Order().Select(f => XElement.Parse(File.ReadAllText(f))) : [];
                return Result("GetOrders", null, new XElement(Ns + "Orders", held.Select(o => Qualified(o))));
            case "ConfirmOrders":
                var ids = request.Elements(Ns + "OrderId").Select(e => e.Value.Trim()).ToList();
                var files = Directory.Exists(orders) ? Directory.GetFiles(orders).ToDictionary(f => XElement.Parse(File.ReadAllText(f)).Elements().FirstOrDefault(e => e.Name.LocalName == "OrderId")?.Value.Trim() ?? "", f => f) : [];
                var unknown = ids.Where(id => !files.ContainsKey(id)).ToList();
                if (unknown.Count > 0)
                    return Result("ConfirmOrders", "Unknown orders: " + string.Join(", ", unknown));
                Directory.CreateDirectory(Path.Combine(orders, "confirmed"));
                foreach (var id in ids)
                    File.Move(files[id], Path.Combine(orders, "confirmed", Path.GetFileName(files[id])), true);
                return Result("ConfirmOrders", null, new XElement(Ns + "Confirmed", ids.Count));
            default:
                return Result(call.Name.LocalName, "Unknown call " + call.Name.LocalName);
        }
    }

    // Held bookings may be written without the namespace; the answer puts them in it.
    static XElement Qualified(XElement e) =>
        new(Ns + e.Name.LocalName, e.Attributes().Where(a => !a.IsNamespaceDeclaration), e.Nodes().Select(n => n is XElement c ? Qualified(c) : n));

    static Response Result(string call, string? error, params object[] content)
    {
        var status = new XElement(Ns + "Status", new XElement(Ns + "Success", error == null ? "true" : "false"), new XElement(Ns + "ErrorMsg", error ?? ""));
        var body = new XElement(Ns + call + "Response", new XElement(Ns + call + "Result", status, content));
        var doc = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body)));
        return Response.Text(doc.Declaration + doc.ToString(SaveOptions.DisableFormatting), 200, "text/xml; charset=utf-8");
    }
}
