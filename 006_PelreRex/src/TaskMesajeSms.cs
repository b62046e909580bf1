/*
 * Polls a view of pending SMS messages on a repeating interval and sends them through an HTTP SMS
 * gateway chosen by the prefix of the server URL. Messages are grouped by distinct server, sender,
 * user and password, and the groups run one after another. A message can list several
 * comma-separated phone numbers, and each number is normalised, validated and sent separately. The
 * queue row is deleted in a finally block after each number's attempt, so nothing is retried.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace PelreRex;

internal class TaskMesajeSms : TaskMain
{
    protected override async Task Run()
    {
        while (!_token.IsCancellationRequested)
            await Task.WhenAll(MesajeSMS(), Task.Delay(TaskManager.IntervalWorkerPermanent, _token));
    }

    private async Task MesajeSMS()
    {
        try
        {
            var tableMesaje = Sql.ExecuteQuery(@"SELECT * FROM [xecutive].[dbo].[tasks_mesaje_sms_view]");
            if (tableMesaje.Rows.Count == 0)
                return;

            // ToTable(true, ...) returns the distinct combinations of the four columns. For
            // example, ten messages on two accounts give two rows, processed sequentially.
            var tableServere = tableMesaje.AsDataView().ToTable(true, ["server", "expeditor", "user", "parola"]);
            foreach (DataRow rowServer in tableServere.Rows)
            {
                if (_token.IsCancellationRequested)
                    return;

                await ProceseazaSMS(rowServer, tableMesaje);
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "{V}", ex.Message);
        }
    }

    private async Task ProceseazaSMS(DataRow rowServer, DataTable tableMesaje)
    {

        if (_token.IsCancellationRequested)
            return;

        var server = rowServer["server"].ToString().Trim();
        var user = rowServer["user"].ToString().Trim();
        var parola = rowServer["parola"].ToString().Trim();
        var expeditor = rowServer["expeditor"].ToString().Trim();

        // Selects this group's messages by comparing trimmed values. All four columns must be
        // non-null, because Trim is called on each of them.
        IEnumerable<DataRow> rowsMesaj = tableMesaje.AsEnumerable().Where(row =>
            row.Field<string>("server").Trim() == server &&
            row.Field<string>("user").Trim() == user &&
            row.Field<string>("parola").Trim() == parola &&
            row.Field<string>("expeditor").Trim() == expeditor);

        foreach (var rowMesaj in rowsMesaj)
        {
            if (_token.IsCancellationRequested)
                return;

            var mesaj = rowMesaj["mesaj"].ToString().Trim();
            // Numbers are split on commas only, with empty entries dropped and each entry trimmed.
            var numere = rowMesaj["destinatar"].ToString().Trim().Split(',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (int i = 0; i < numere.Length; i++)
            {
                try
                {
                    var numar = numere[i];
                    // All non-digits, including '+', are removed before validation. The accepted
                    // forms are 40 or 0 followed by nine digits: "+40 712 345 678" becomes
                    // 40712345678 and passes, and "0712-345-678" becomes 0712345678 and passes.
                    numar = Regex.Replace(numar, @"[^\d]", "");
                    if (!Regex.IsMatch(numar, @"^(?:\+?40|0)\d{9}$"))
                    {
                        _log.Error("S-a incercat trimiterea unui mesaj SMS catre un numar invalid: {numar}", numar);
                        // An invalid number is skipped, but the finally block still runs and
                        // deletes the message row.
                        continue;
                    }

                    Uri? url = null;
                    string raspuns = "";
                    // The gateway is chosen by URL prefix. Each branch builds its own request
                    // format with URL-encoded credentials and text.
                    if (server.StartsWith("https://secure.smslink.ro"))
                    {
                        var mesajCodat = HttpUtility.UrlEncode(mesaj);
                        url = new Uri($"{server}/?connection_id={HttpUtility.UrlEncode(user)}&password={HttpUtility.UrlEncode(parola)}&to={numar}&message={mesajCodat}");
                        raspuns = await Program.HttpClientFactory.CreateClient("sms").GetStringAsync(url);
                        _log.Information("A fost trimis un SMS prin {uri} catre {numar}. Raspuns: {raspuns}",
                            server, numar, raspuns);
                    }
                    else if (server.StartsWith("https://www.3sms.ro"))
                    {
                        // This gateway takes the text as a form field named by the phone number,
                        // with credentials in the query string. A non-success status leaves
                        // raspuns empty but does not throw.
                        var content = new FormUrlEncodedContent([new(numar, mesaj)]);
                        url = new Uri($"{server}/?user={HttpUtility.UrlEncode(user)}&pass={HttpUtility.UrlEncode(parola)}&showstatus=yes");
                        HttpResponseMessage response = await Program.HttpClientFactory.CreateClient("mesaje-sms").PostAsync(url, content);
                        if (response.IsSuccessStatusCode)
                            raspuns = await response.Content.ReadAsStringAsync();
                        _log.Information("A fost trimis un SMS prin {uri} catre {numar}. Raspuns: {raspuns}",
                            server, numar, raspuns);
                    }
                    else if (server.StartsWith("https://ro.sopranodesign.com/cgphttp"))
                    {
                        var mesajCodat = HttpUtility.UrlEncode(mesaj);
                        url = new Uri($"{server}/servlet/sendmsg?username={HttpUtility.UrlEncode(user)}&password={HttpUtility.UrlEncode(parola)}&destination={numar}&text={mesajCodat}&registered=1");
                        raspuns = await Program.HttpClientFactory.CreateClient("sms").GetStringAsync(url);
                        _log.Information("A fost trimis un SMS prin {uri} catre {numar}. Raspuns: {raspuns}",
                            server, numar, raspuns);
                    }
                    else if (server.StartsWith("https://api.sendsms.ro/"))
                    {
                        var mesajCodat = HttpUtility.UrlEncode(mesaj);
                        // A ten-digit national number starting with 0 gets a leading 4, so
                        // 0712345678 becomes 40712345678.
                        if (numar.Length == 10 && numar.StartsWith("0"))
                            numar = "4" + numar;
                        url = new Uri($"{server}/json?action=message_send&username={HttpUtility.UrlEncode(user)}&password={HttpUtility.UrlEncode(parola)}&to={numar}&from={expeditor}&text={mesajCodat}&report_url=https://yourserver.com/receive_report.php?myMessageId=12345&status=%d");
                        raspuns = await Program.HttpClientFactory.CreateClient("sms").GetStringAsync(url);
                        _log.Information("A fost trimis un SMS prin {uri} catre {numar}. Raspuns: {raspuns}",
                            server, numar, raspuns);
                    }
                    else
                    {
                        // An unrecognised URL is only logged, and the message is still deleted.
                        _log.Information("Trimitere SMS nereusita. Link incorect: {server}", server);
                    }
                    url = null;
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "{V}", ex.Message);
                }
                finally
                {
                    // Runs after every number, so a message with several numbers issues the same
                    // DELETE once per number. Its remaining numbers are still sent, because
                    // rowMesaj is already in memory.
                    SqlParameter[] cmdParams = { new SqlParameter("@id", rowMesaj["id"]) };
                    Sql.ExecuteNonQuery(@"DELETE FROM [xecutive].[dbo].[mesaje] WHERE id = @id", cmdParams);
                }
            }
        }
    }
}
