// Stand-in for the exchange-rate sources PelreRex's VAL task (TaskCursuriValutare) reads: the
// National Bank of Moldova's official rates (bnm.md, XML, for companies of type M) and the rate
// service of the others (rates.example, one rate as plain text). Each holds the rates it is given
// per day and answers a day with the rates of that day, or of the last earlier day it holds (no
// rates are published on days off). Rates are given with POST /_rates (form: date=dd.MM.yyyy and
// one CODE=rate pair per currency, e.g. date=05.03.2025&EUR=4.9767&USD=4.6012) and listed with
// GET /_rates, on either host.
using System.Globalization;
using System.Xml.Linq;

namespace WebServices.Services;

sealed class CursuriValutare : IService
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>host → day → currency → rate.</summary>
    readonly Dictionary<string, SortedDictionary<DateTime, Dictionary<string, decimal>>> _cursuri = new(StringComparer.OrdinalIgnoreCase);

    public void Register(Registry registry)
    {
        foreach (var host in new[] { "bnm.md", "rates.example" })
        {
            _cursuri[host] = [];
            registry.Map(host, "/_rates", q => Rates(host, q));
        }
        registry.Map("bnm.md", "/md/official_exchange_rates", Bnm);
        registry.Map("rates.example", "/get-curs.php", Curs);
    }

    Response Rates(string host, Request q)
    {
        var zile = _cursuri[host];
        if (q.Method == "GET")
            return Response.Json(zile.ToDictionary(z => z.Key.ToString("dd.MM.yyyy", Inv), z => z.Value));
        var form = q.Form();
        if (!form.Remove("date", out var text) || !TryDate(text, out var zi))
            return Response.Code(400, "date=dd.MM.yyyy expected");
        if (!zile.TryGetValue(zi, out var cursuri))
            zile[zi] = cursuri = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (simbol, valoare) in form)
        {
            if (!decimal.TryParse(valoare, NumberStyles.Number, Inv, out var curs) || curs <= 0)
                return Response.Code(400, $"bad rate for {simbol}: {valoare}");
            cursuri[simbol.ToUpperInvariant()] = curs;
        }
        return Response.Json(cursuri);
    }

    /// <summary>The rates in force on a day: those of the day, else of the last earlier day held.</summary>
    Dictionary<string, decimal>? InVigoare(string host, DateTime zi) =>
        _cursuri[host].LastOrDefault(z => z.Key <= zi).Value;

    /// <summary>?get_xml=1&amp;date=dd.MM.yyyy: ValCurs with one Valute (CharCode, Nominal, Value) per currency.</summary>
    Response Bnm(Request q)
    {
        if (!TryDate(q.Query.GetValueOrDefault("date"), out var zi))
            return Response.Code(400, "date=dd.MM.yyyy expected");
        var cursuri = InVigoare("bnm.md", zi) ?? [];
        var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("ValCurs", new XAttribute("Date", zi.ToString("dd.MM.yyyy", Inv)),
                cursuri.OrderBy(c => c.Key).Select(c => new XElement("Valute",
                    new XElement("CharCode", c.Key),
                    new XElement("Nominal", 1),
                    new XElement("Value", c.Value.ToString(Inv))))));
        return Response.Text(xml.Declaration + "\n" + xml.Root, type: "text/xml; charset=utf-8");
    }

    /// <summary>?z=dd.MM.yyyy&amp;d=EUR: the rate alone, or an empty body when there is none.</summary>
    Response Curs(Request q)
    {
        if (!TryDate(q.Query.GetValueOrDefault("z"), out var zi))
            return Response.Code(400, "z=dd.MM.yyyy expected");
        var simbol = q.Query.GetValueOrDefault("d") ?? "";
        var curs = InVigoare("rates.example", zi)?.GetValueOrDefault(simbol.ToUpperInvariant());
        return Response.Text(curs is > 0 ? curs.Value.ToString(Inv) : "");
    }

    static bool TryDate(string? text, out DateTime zi) =>
        DateTime.TryParseExact(text, "dd.MM.yyyy", Inv, DateTimeStyles.None, out zi);
}
