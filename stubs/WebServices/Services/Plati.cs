// Stand-in for the bank's payments API that PelreRex's PLT task (TaskPlati) sends payment proposals
// to: banks.api.pionier.ro. POST /payments takes one proposal as JSON (client_code, reference,
// beneficiary_name, beneficiary_iban, amount, currency, description), checks it (required fields,
// the IBAN's check digits, a positive amount), stores it and answers 201 with its id and the
// session_url where the client signs it; a refused one gets 400 {"message": "…"}. GET /payments
// lists the stored proposals.
using System.Numerics;
using System.Text.Json;

namespace WebServices.Services;

sealed class Plati : IService
{
    readonly List<Dictionary<string, object?>> _propuneri = [];

    public void Register(Registry registry) => registry.Map("banks.api.pionier.ro", "/payments", Payments);

    Response Payments(Request q)
    {
        if (q.Method == "GET")
            return Response.Json(_propuneri);
        if (q.Method != "POST")
            return Response.Json(new { message = $"{q.Method} is not allowed" }, 405);
        JsonElement propunere;
        try { propunere = q.Json(); }
        catch (JsonException ex) { return Refuz("The body is not JSON: " + ex.Message); }
        if (propunere.ValueKind != JsonValueKind.Object) return Refuz("The body must be a JSON object");

        string? Text(string nume) => propunere.TryGetProperty(nume, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null;
        foreach (var nume in new[] { "client_code", "reference", "beneficiary_name", "beneficiary_iban", "currency" })
            if (string.IsNullOrEmpty(Text(nume))) return Refuz($"The field {nume} is required");
        var iban = Text("beneficiary_iban")!.Replace(" ", "").ToUpperInvariant();
        if (!IbanValid(iban)) return Refuz($"The IBAN {iban} is not valid");
        if (!propunere.TryGetProperty("amount", out var suma) || suma.ValueKind != JsonValueKind.Number || suma.GetDecimal() <= 0)
            return Refuz("The amount must be a number above 0");

        var id = _propuneri.Count + 1;
        var sesiune = $"https://banks.api.pionier.ro/sessions/{Guid.NewGuid():N}";
        _propuneri.Add(new()
        {
            ["id"] = id, ["client_code"] = Text("client_code"), ["reference"] = Text("reference"), ["beneficiary_name"] = Text("beneficiary_name"),
            ["beneficiary_iban"] = iban, ["amount"] = suma.GetDecimal(), ["currency"] = Text("currency"), ["description"] = Text("description"),
            ["status"] = "pending", ["session_url"] = sesiune, ["received"] = DateTime.Now,
        });
        return Response.Json(new { id, status = "pending", session_url = sesiune }, 201);
    }

    static Response Refuz(string mesaj) => Response.Json(new { message = mesaj }, 400);

    /// <summary>ISO 13616: the country and check digits moved to the end, letters as 10..35, the number mod 97 is 1.</summary>
    static bool IbanValid(string iban)
    {
        if (iban.Length < 15 || iban.Length > 34 || !iban.All(char.IsAsciiLetterOrDigit)) return false;
        var cifre = string.Concat((iban[4..] + iban[..4]).Select(c => char.IsAsciiDigit(c) ? c.ToString() : (c - 'A' + 10).ToString()));
        return BigInteger.Parse(cifre) % 97 == 1;
    }
}
