using System.Data;

namespace PelreRex
{
    /// <summary>
    /// The SMTP server and sending account (Cont) of a company, from the Mail* settings of its
    /// database (setari, usr_id = 0). A company without MailServer uses the settings of XECUTIVE.
    /// </summary>
    public record MailServerInfo : ServerInfo
    {
        public string Cont { get; init; }

        public static MailServerInfo Create(string societate)
        {
            if (string.IsNullOrWhiteSpace(societate))
            {
                societate = "XECUTIVE";
            }
            var setari = Sql.ExecuteQuery($"SELECT par, [set] FROM [{societate.Trim().Replace("]", "]]")}].dbo.setari WHERE usr_id = 0 AND par LIKE 'Mail%'")
                .AsEnumerable().ToDictionary(r => r["par"].ToString().Trim(), r => r["set"].ToString().Trim(), StringComparer.OrdinalIgnoreCase);
            string Set(string par) => setari.TryGetValue(par, out var valoare) ? valoare : "";

            if (Set("MailServer") == "" && !societate.Trim().Equals("XECUTIVE", StringComparison.OrdinalIgnoreCase))
            {
                return Create("XECUTIVE");
            }
            return new MailServerInfo
            {
                Server = Set("MailServer"),
                Port = int.TryParse(Set("MailPort"), out var port) ? port : 25,
                Ssl = Set("MailSsl") == "1",
                Auth = Set("MailAuth") == "1",
                User = Set("MailUser"),
                Parola = Set("MailParola"),
                Cont = Set("MailCont"),
            };
        }
    }
}
