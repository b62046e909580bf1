/*
 * Polls a view of pending HTTP messages on a repeating interval and sends each one as an HTTP
 * request to its server URL. Each row's mesaj column is a JSON object whose verb, body and header
 * properties define the request. The finally block deletes every row after its attempt, whether it
 * succeeded or failed, so a failed request is only logged.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace PelreRex;

internal class TaskMesajeHttp : TaskMain
{
    /// <summary>
    /// Same pacing as the other message tasks: a pass and the delay run together each loop.
    /// </summary>
    protected override async Task Run()
    {
        while (!_token.IsCancellationRequested)
            await Task.WhenAll(MesajeHttp(), Task.Delay(TaskManager.IntervalWorkerPermanent, _token));
    }

    private async Task MesajeHttp()
    {
        try
        {
            DataTable dt = Sql.ExecuteQuery(@"SELECT id, server, mesaj FROM [xecutive].[dbo].[tasks_mesaje_http_view]");
            if (dt.Rows.Count == 0)
                return;

            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    if (_token.IsCancellationRequested)
                        break;

                    var server = row["server"].ToString().Trim();
                    var mesaj = row["mesaj"].ToString().Trim();
                    // Invalid JSON throws here, and the row is still deleted in finally.
                    var docMesaj = JsonDocument.Parse(mesaj).RootElement;

                    // Metoda HTTP
                    var verb = "";
                    if (docMesaj.TryGetProperty("verb", out var vProp))
                        verb = vProp.ToString();

                    // Corpul cererii
                    var corpCerere = "";
                    // GetRawText keeps the body as JSON text, so a JSON string body "abc" is sent
                    // with its quotes as five characters.
                    if (docMesaj.TryGetProperty("body", out var bProp))
                        corpCerere = bProp.GetRawText();

                    using var content = new ByteArrayContent(Encoding.UTF8.GetBytes(corpCerere));

                    // Header-ul HTTP
                    var reqHeaders = new List<KeyValuePair<string, string>>();
                    if (docMesaj.TryGetProperty("header", out var hProp))
                    {
                        foreach (var header in hProp.EnumerateObject())
                        {
                            try
                            {
                                // Headers are first tried as content headers. Request-level names
                                // such as Authorization make Add throw InvalidOperationException
                                // and are then added to the request instead.
                                content.Headers.Add(header.Name, header.Value.GetString());
                            }
                            catch (InvalidOperationException)
                            {
                                reqHeaders.Add(new KeyValuePair<string, string>(header.Name, header.Value.GetString()));
                            }
                        }
                    }

                    var httpClient = Program.HttpClientFactory.CreateClient("mesaje-http");

                    // An empty verb makes the HttpMethod constructor throw, so a message without a
                    // verb fails and is deleted.
                    using var req = new HttpRequestMessage(new HttpMethod(verb), server);
                    req.Content = content;
                    foreach (var h in reqHeaders)
                        req.Headers.Add(h.Key, h.Value);

                    var headers = string.Join("; ", content.Headers.Select(h => h.Key + ": " + string.Join(", ", h.Value)));
                    _log.Information("Trimitere mesaj HTTP {Verb} la {Url}: ({headers}) {Body}",
                        verb, server, headers, corpCerere);

                    using HttpResponseMessage resp = await httpClient.SendAsync(req);
                    // A non-success status code throws and is only logged.
                    resp.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "{V}", ex.Message);
                }
                finally
                {
                    SqlParameter[] cmdParams = { new SqlParameter("@id", row["id"]) };
                    Sql.ExecuteNonQuery(@"DELETE FROM [xecutive].[dbo].[mesaje] WHERE id = @id", cmdParams);
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "{V}", ex.Message);
        }
    }
}
