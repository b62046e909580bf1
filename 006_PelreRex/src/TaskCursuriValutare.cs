/*
 * Updates daily exchange rates in each company database chosen for the task. The currency symbols
 * come from the comma-separated Task_Devize setting. Each rate is fetched twice, for a transaction
 * date and a revaluation date that database functions compute, from an online source chosen by the
 * company's tipsoc. Both values are then written for today's date through each company's
 * Tasks_ActualizareCursDevize stored procedure.
 */
using Microsoft.Data.SqlClient;
using Serilog;
using System.Data;
using System.Globalization;
using System.Xml.Linq;

namespace PelreRex;

internal class TaskCursuriValutare : TaskMain
{
    protected override async Task Run()
    {
        DataTable dtSoc = _taskInfo.GetSocietatiTask();
        if (dtSoc.Rows.Count <= 0)
        {
            _log.Information("Nu exista societati selectate");
            return;
        }

        string? deSim = Sql.ExecuteScalar<string>("SELECT [set] FROM xecutive.dbo.setari WHERE par = 'Task_Devize' AND usr_id = 0");
        if (string.IsNullOrWhiteSpace(deSim))
        {
            _log.Information("Nu exista devize selectate");
            return;
        }
        // RemoveEmptyEntries drops empty items, so "EUR,,USD" gives two symbols; the parts are not
        // trimmed.
        string[] vsimboluri = deSim.Split(",", StringSplitOptions.RemoveEmptyEntries);

        SqlParameter[] parameters = new SqlParameter[] { new SqlParameter("@data", DateTime.Today) };
        // The transaction rate date is the value of xecutive.dbo.dateadd_zlcr applied to today
        // with -1.
        DateTime ziCursTranzactii = Sql.ExecuteScalar<DateTime>(@"SELECT xecutive.dbo.dateadd_zlcr(@data, -1) AS data", parameters);

        parameters = new SqlParameter[] { new SqlParameter("@data", DateTime.Today) };
        // The revaluation date is today when xecutive.dbo.zi_lucr returns 1 for it, and otherwise
        // the same date as for transactions.
        DateTime ziCursReevaluari = Sql.ExecuteScalar<DateTime>(@"SELECT CASE WHEN xecutive.dbo.zi_lucr(@data) = 1 THEN @data ELSE xecutive.dbo.dateadd_zlcr(@data, -1) END AS data", parameters);

        foreach (string societate in dtSoc.AsEnumerable().Select(r => r["denumire"].ToString()!.Trim()))
        {
            ILogger log = _log.ForContext("Societate", societate);
            if (Utile.IsUpdatingOrNotUpdated(societate, log))
            {
                continue;
            }
            string societateQuoted = societate.Replace("]", "]]");
            // tipsoc is read per company because it decides which source GetWebCursBnr queries.
            string tipSoc = Sql.ExecuteScalar<string>("SELECT tipsoc FROM [" + societateQuoted + "].[dbo].date_soc");

            Dictionary<string, decimal> cursuriTranzactii = new Dictionary<string, decimal>();
            Dictionary<string, decimal> cursuriReevaluari = new Dictionary<string, decimal>();

            foreach (string simbol in vsimboluri)
            {
                cursuriTranzactii[simbol] = await GetWebCursBnr(simbol, ziCursTranzactii, tipSoc);
                cursuriReevaluari[simbol] = await GetWebCursBnr(simbol, ziCursReevaluari, tipSoc);

                foreach (string key in cursuriTranzactii.Keys)
                {
                    decimal nCursTranzactii = cursuriTranzactii[key];
                    decimal nCursReevaluare = cursuriReevaluari[key];
                    log.Information("Actualizez cursul valutar: {data:dd.MM.yyyy} | {Key} | tranzactii={tran}, reevaluari={reev}", DateTime.Today, key, nCursTranzactii, nCursReevaluare);
                    parameters = new SqlParameter[]
                    {
                        new SqlParameter("@simbol", key),
                        new SqlParameter("@data", DateTime.Today),
                        new SqlParameter("@curs_tranzactii", nCursTranzactii),
                        new SqlParameter("@curs_reevaluare", nCursReevaluare)
                    };
                    // Rows are stored under DateTime.Today, not under the dates the rates were
                    // fetched for.
                    Sql.ExecuteNonQuery("[" + societateQuoted + "].[dbo].[Tasks_ActualizareCursDevize]", parameters, CommandType.StoredProcedure);
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 when the response is empty or, for tipSoc "M", when no matching CharCode or Value
    /// element is found.
    /// </summary>
    private async Task<decimal> GetWebCursBnr(string cPresc, DateTime data, string tipSoc)
    {
        decimal nCurs = 0;
        string web = "";
        var httpClient = Program.HttpClientFactory.CreateClient("cursv");

        if (tipSoc == "M")
        {
            web = await httpClient.GetStringAsync(@"http://bnm.md/md/official_exchange_rates?get_xml=1&date=" + data.ToString("dd.MM.yyyy"));

            if (web != string.Empty)
            {
                XDocument xDoc = XDocument.Parse(web);

                // Finds the CharCode equal to the symbol, then takes the first Value under the
                // same parent. For example, a parent with CharCode EUR and Value 19.5 gives 19.5.
                XElement? valueElement = xDoc.Descendants("CharCode").FirstOrDefault(n => n.Value == cPresc);
                if (valueElement is not null)
                {
                    valueElement = valueElement.Parent!.Descendants("Value").FirstOrDefault();
                }
                if (valueElement is not null)
                {
                    nCurs = Convert.ToDecimal(valueElement.Value, CultureInfo.InvariantCulture);
                }
            }
        }
        else
        {
            web = await httpClient.GetStringAsync(@"http://rates.example/get-curs.php?z=" + data.ToString("dd.MM.yyyy") + "&d=" + cPresc);

            if (!string.Equals(web, string.Empty))
            {
                // The other source returns the rate as the whole body, parsed with a '.' decimal
                // separator.
                nCurs = Convert.ToDecimal(web, CultureInfo.InvariantCulture);
            }
        }
        return nCurs;
    }
}
