// Stand-in for the maker's report engine Rapoarte.RapService, which is not served: RapPrm and
// RapGen.Genereaza as PelreRex calls them. It reads no report definition; it renders a small
// document in the asked format (PDF, HTML, XML, CSV or TXT) from the RapPrm values. The e-mail
// addresses a report would find are taken from the email, emailcc and emailbcc keys of keyvals. Its records
// are the keyvals values: with none, and ret_rap_gol not set, the report comes back empty. With arh_salvare
// the document is archived in the company's arhiva table (den_soc) on the server _ambient names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Serilog;

namespace Rapoarte.RapService
{
    public class RapPrm
    {
        public string den_soc;
        public string user;
        public decimal id_rap;
        public decimal? id_rap_sup;
        public string an;
        public string luna;
        public string keyvals;
        public string format;
        public bool ret_rap_gol;
        public string setari_xml;
        public long id_tasks_erpreports;
        public bool arh_salvare;
        public string arh_tip_leg;
        public string arh_al_leg;
        public short? arh_pl_leg;
        public decimal? arh_id_leg;
        public string arh_sursa;
        public long checksum;
    }

    public static class RapGen
    {
        /// <summary>
        /// Returns the document and the To, Cc and Bcc addresses found for it.
        /// </summary>
        public static async Task<(byte[], string, string, string)> Genereaza(RapPrm prm, ILogger log, string _ambient)
        {
            var valori = (prm.keyvals ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(kv => kv.Split('=', 2))
                .ToDictionary(kv => kv[0].Trim().ToLowerInvariant(), kv => kv.Length > 1 ? kv[1].Trim() : "");
            var linii = new List<(string, string)>
            {
                ("Societate", prm.den_soc),
                ("Raport", prm.id_rap.ToString(CultureInfo.InvariantCulture) + (prm.id_rap_sup is decimal sup ? "/" + sup.ToString(CultureInfo.InvariantCulture) : "")),
                ("Perioada", $"{prm.luna}.{prm.an}"),
                ("Utilizator", prm.user),
                ("Server", _ambient),
                ("Generat", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)),
            };
            linii.AddRange(valori.Select(kv => (kv.Key, kv.Value)));

            var format = (prm.format ?? "PDF").Trim().ToUpperInvariant().Replace("-DATA", "");
            byte[] document = format switch
            {
                "PDF" => Pdf(linii),
                "HTML" or "HTM" => Encoding.UTF8.GetBytes("<html><body><h1>Raport</h1><table>" + string.Concat(linii.Select(l => $"<tr><td>{SecurityElement.Escape(l.Item1)}</td><td>{SecurityElement.Escape(l.Item2)}</td></tr>")) + "</table></body></html>"),
                "XML" => Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><raport>" + string.Concat(linii.Select(l => $"<camp nume=\"{SecurityElement.Escape(l.Item1)}\">{SecurityElement.Escape(l.Item2)}</camp>")) + "</raport>"),
                "CSV" => Encoding.UTF8.GetBytes(string.Concat(linii.Select(l => $"\"{l.Item1.Replace("\"", "\"\"")}\",\"{(l.Item2 ?? "").Replace("\"", "\"\"")}\"\r\n"))),
                "TXT" => Encoding.UTF8.GetBytes(string.Concat(linii.Select(l => $"{l.Item1}: {l.Item2}\r\n"))),
                _ => throw new NotSupportedException($"Formatul de raport '{prm.format}' nu este cunoscut"),
            };
            if (valori.Count == 0 && !prm.ret_rap_gol)
                document = [];
            log.Information("Raport {id_rap} generat in format {format} ({lungime} octeti)", prm.id_rap, format, document.Length);
            if (prm.arh_salvare && document.Length > 0)
                await Arhiveaza(prm, format, document, _ambient);

            string Adresa(string cheie) => valori.TryGetValue(cheie, out var adresa) ? adresa : "";
            return (document, Adresa("email"), Adresa("emailcc"), Adresa("emailbcc"));
        }

        private static async Task Arhiveaza(RapPrm prm, string format, byte[] document, string server)
        {
            var csb = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = prm.den_soc, UserID = prm.user ?? "", TrustServerCertificate = true };
            await using var conn = new SqlConnection(csb.ConnectionString);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(@"INSERT INTO dbo.arhiva (tip_leg, al_leg, pl_leg, id_leg, denumire, extensie, tip_doc, data_doc, descriere, bin, sursa)
    VALUES (@tip_leg, @al_leg, ISNULL(@pl_leg, 0), ISNULL(@id_leg, 0), @denumire, @extensie, 'Raport', GETDATE(), @descriere, @bin, @sursa)", conn);
            cmd.Parameters.AddWithValue("@tip_leg", prm.arh_tip_leg ?? "");
            cmd.Parameters.AddWithValue("@al_leg", string.IsNullOrWhiteSpace(prm.arh_al_leg) ? "0" : prm.arh_al_leg);
            cmd.Parameters.AddWithValue("@pl_leg", (object)prm.arh_pl_leg ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id_leg", (object)prm.arh_id_leg ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@denumire", "Raport " + prm.id_rap.ToString(CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@extensie", format.ToLowerInvariant());
            cmd.Parameters.AddWithValue("@descriere", prm.keyvals ?? "");
            cmd.Parameters.AddWithValue("@bin", document);
            cmd.Parameters.AddWithValue("@sursa", prm.arh_sursa ?? "");
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// One A4 page with one line of Helvetica text per value; characters outside Latin-1 are
        /// written as '?'.
        /// </summary>
        private static byte[] Pdf(List<(string, string)> linii)
        {
            var text = new StringBuilder("BT /F1 12 Tf 50 790 Td 16 TL (Raport) Tj T*");
            foreach (var (nume, valoare) in linii)
            {
                var linie = $"{nume}: {valoare}".Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                text.Append(" (").Append(new string(linie.Select(c => c < 256 && c >= ' ' ? c : '?').ToArray())).Append(") Tj T*");
            }
            text.Append(" ET");
            var obiecte = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var pozitii = new List<int>();
            for (var i = 0; i < obiecte.Length; i++)
            {
                pozitii.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{obiecte[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {obiecte.Length + 1}\n0000000000 65535 f \n");
            foreach (var pozitie in pozitii) pdf.Append($"{pozitie:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {obiecte.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}
