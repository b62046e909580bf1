/*
 * Sends queued WhatsApp alerts through an HTTP gateway, polling a database view about once a
 * minute until the task's token is cancelled. Each queued row may list several comma-separated
 * phone numbers. Each valid number gets its own request: plain JSON when the row has no
 * attachments, multipart form data with files otherwise. A row is deleted from the queue once all
 * its numbers have been tried without an exception. When an exception is thrown, the row is left
 * in place and the next poll selects it again.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PelreRex
{
    internal class TaskMesajeWhatsApp : TaskMain
    {
        protected override async Task Run()
        {
            while (!_token.IsCancellationRequested)
            {
                // One pass and a one-minute delay run together, so a new pass starts one minute
                // after the previous one began, or as soon as it ends if it took longer;
                // cancelling the token ends the delay early.
                await Task.WhenAll(WhatsAppAlerts(), Task.Delay(TimeSpan.FromMinutes(1), _token));
            }
        }

        private async Task WhatsAppAlerts()
        {
            // Rows are taken in id order, so older queued messages are sent first within a pass.
            DataTable dtMesaje = Sql.ExecuteQuery("SELECT * FROM [xecutive].[dbo].[tasks_mesaje_wapp_view] ORDER BY id");

            if (dtMesaje.Rows.Count == 0) { return; }

            // The named client comes from the program's shared factory, so its configuration is
            // set wherever that name is registered.
            HttpClient http = Program.HttpClientFactory.CreateClient("mesaje-whatsapp");

            foreach (DataRow rowMesaje in dtMesaje.Rows)
            {
                // Cancellation is checked between messages, so a row already being sent is
                // finished before the pass stops.
                if (_token.IsCancellationRequested) { return; }

                HttpContent content = null;

#pragma warning disable CA1031 // Nu prinde tipuri de exceptii generale
                try
                {
                    string mesaj = rowMesaje["mesaj"].ToString().Trim();
                    // A blank text skips the row without deleting it, so it is selected again on
                    // every later pass.
                    if (string.IsNullOrWhiteSpace(mesaj))
                    {
                        _log.Error("S-a incercat trimiterea unui mesaj gol catre {nr_telefon}", rowMesaje["nr_telefon"].ToString().Trim());
                        continue;
                    }

                    DataTable dtAtasamente = null;

                    // One row can target several recipients, for example "0712345678, 0723456789";
                    // empty entries from doubled commas are dropped.
                    string[] numere = rowMesaje["nr_telefon"].ToString().Trim().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    for (int nr = 0; nr < numere.Length; nr++)
                    {
                        string numar = numere[nr].Trim();
                        if (string.IsNullOrWhiteSpace(numar)) { _log.Error("S-a incercat trimiterea unui mesaj catre un numar vid"); continue; }

                        // All non-digits, including a leading '+', are removed first, so the
                        // pattern then accepts either 10 digits starting with 0 or 11 digits
                        // starting with 40.
                        numar = Regex.Replace(numar, @"[^\d]", "");
                        if (!Regex.IsMatch(numar, @"^(?:\+?40|0)\d{9}$")) { _log.Error("S-a incercat trimiterea unui mesaj WhatsApp catre un numar invalid: {numar}", numar); continue; }

                        // mesaj is a single variable shared by all numbers of the row, so
                        // whitespace runs are collapsed once and later numbers reuse that text.
                        if (nr == 0) { mesaj = Regex.Replace(mesaj, @"\s+", " "); }

                        // A fresh request is built per number, so a shortened AlertText never
                        // carries over to the next recipient.
                        var requestBody = new SendMessageRequest
                        {
                            PhoneNumber = numar,
                            AlertText = mesaj,
                            CustomerCode = rowMesaje["customer_code"].ToString(),
                            VerificationKey = rowMesaje["verification_key"].ToString().Trim(),
                            BusinessName = rowMesaje["business_name"].ToString().Trim(),
                        };
                        // The length check counts characters of the serialized JSON, escapes
                        // included, not just the alert text.
                        string json = JsonSerializer.Serialize(requestBody);
                        // The whole serialized request must stay within 1024 characters. The
                        // text is shortened by the excess of the serialized request, plus 3 for
                        // the "...".
                        if (json.Length > 1024)
                        {
                            // Limita de 1024 de caractere a fost depasita. Vom estima lungimea alertei si vom sterge coada.
                            int lungimeMaxApel = requestBody.AlertText.Length - (json.Length - 1024) - 3;
                            // Example: a request of 1100 characters with a 1000-char text keeps at
                            // most 1000-76-3 = 921 chars before "...".
                            requestBody.AlertText = requestBody.AlertText[..Math.Min(lungimeMaxApel, requestBody.AlertText.Length)] + "...";
                            // The request is serialized again so the logged JSON matches the
                            // shortened text; the multipart form reads the same shortened fields.
                            json = JsonSerializer.Serialize(requestBody);
                        }

                        string url;
                        // The endpoint is chosen per row: with neither an inline attachment nor
                        // attachment rows, the JSON endpoint is used; otherwise the media endpoint
                        // with a form.
                        if (rowMesaje["atasament"] == DBNull.Value && rowMesaje["linii_atasamente"] == DBNull.Value)
                        {
                            url = "https://whatsapp.gateway.example/send-message";

                            content = new StringContent(json, Encoding.UTF8, "application/json");
                        }
                        else
                        {
                            url = "https://whatsapp.gateway.example/send-media-message";

                            // The form repeats the request fields as separate text parts, named
                            // like the JSON properties.
                            content = new MultipartFormDataContent
                    {
                        { new StringContent(requestBody.PhoneNumber), "PhoneNumber" },
                        { new StringContent(requestBody.AlertText), "AlertText" },
                        { new StringContent(requestBody.CustomerCode), "CustomerCode" },
                        { new StringContent(requestBody.VerificationKey), "VerificationKey" },
                        { new StringContent(requestBody.BusinessName), "BusinessName" }
                    };

                            MultipartFormDataContent form = content as MultipartFormDataContent;

                            FileExtensionContentTypeProvider provider = new();

                            // The inline attachment takes its name, and so its MIME type, from the
                            // numeAtasament column.
                            if (rowMesaje["atasament"] != DBNull.Value)
                            {
                                string nume_fisier = rowMesaje["numeAtasament"].ToString().Trim();
                                // Determinam MIME type
                                if (provider.TryGetContentType(nume_fisier, out string contentType))
                                {
                                    ByteArrayContent content_fisier = new((byte[])rowMesaje["atasament"]);
                                    content_fisier.Headers.Add("Content-Type", contentType);
                                    form.Add(content_fisier, "Files", nume_fisier);
                                }
                                else
                                {
                                    // A file whose extension has no known MIME type is left out of
                                    // the form and the message is still sent without it.
                                    _log.Error("Nu am reusit sa determin content-type pentru fisierul '{numeFisier}'", nume_fisier);
                                }
                            }

                            SqlParameter[] pars = [new("@id_mesaj", rowMesaje["id"])];
                            // Extra attachments come from a separate table keyed by the message
                            // id; rows without content are excluded by the query. The query runs
                            // again for every number of the same row.
                            dtAtasamente = Sql.ExecuteQuery("SELECT * FROM xecutive.dbo.mesaje_atasamente WHERE id_mesaj = @id_mesaj AND continut IS NOT NULL", pars);
                            foreach (DataRow rowAtasament in dtAtasamente.Rows)
                            {
                                string numeFisier = rowAtasament["denumire"].ToString().Trim();

                                // Determinam MIME type
                                if (provider.TryGetContentType(numeFisier, out string contentType))
                                {
                                    ByteArrayContent fileContent = new((byte[])rowAtasament["continut"]);
                                    fileContent.Headers.Add("Content-Type", contentType);

                                    form.Add(fileContent, "Files", numeFisier);
                                }
                                else
                                {
                                    _log.Error("Nu am reusit sa determin content-type pentru fisierul '{numeFisier}'", numeFisier);
                                }
                            }
                        }

                        // The verification key is masked with *** before the request JSON is
                        // written to the log.
                        string jsonLog = string.IsNullOrEmpty(requestBody.VerificationKey) ? json : json.Replace(requestBody.VerificationKey, "***");

                        // At most two attempts, with a 3-second pause between them; the loop stops
                        // early on a success reply or on any of the listed replies that another
                        // attempt would not change.
                        for (int i = 0; i < 2; i++)
                        {
                            using HttpResponseMessage response = await http.PostAsync(url, content);
                            string reply = await response.Content.ReadAsStringAsync();
                            _log.Information("S-a trimis catre {tel} mesajul: {json}", numar, jsonLog);
                            _log.Information("S-a primit de la {tel} raspunsul: {raspuns}", numar, reply);

                            if (response.IsSuccessStatusCode && reply.Contains("Message send initiated") || reply.Contains("Media message send initiated")) { break; }

                            // Continut invalid
                            if (!response.IsSuccessStatusCode && reply.Contains("Invalid verification key")) { break; }
                            if (!response.IsSuccessStatusCode && reply.Contains("Unsupported media type or size exceeds the limit")) { break; }
                            if (!response.IsSuccessStatusCode && reply.Contains("Conversation limit exceeded for this month")) { break; }
                            if (!response.IsSuccessStatusCode && reply.Contains("Unable to send messages to this phone number. Please try again in 1 hour")) { break; }

                            if (i < 1) await Task.Delay(3000);
                        }
                    }

                    // The queue row is removed after every number has been handled, whether or not
                    // the gateway accepted the messages.
                    Sql.ExecuteNonQuery("DELETE FROM [xecutive].[dbo].[mesaje] WHERE id = @id", [new SqlParameter("@id", rowMesaje["id"])]);
                }
                catch (Exception E)
                {
                    // An exception skips the delete above, so the row stays queued and is retried
                    // on the next pass.
                    _log.Error(E, "{V}", E.Message);
                }
                finally
                {
                    // The content built for the last number tried is disposed here, even when an
                    // exception was thrown.
                    content?.Dispose();
                }

                content = null;
#pragma warning restore CA1031 // Nu prinde tipuri de exceptii generale
            }
        }

        /// <summary>
        /// Request fields for the gateway; System.Text.Json writes the property names as they are.
        /// </summary>
        public class SendMessageRequest
        {
            public string PhoneNumber { get; set; }
            public string AlertText { get; set; }
            public string CustomerCode { get; set; }
            public string VerificationKey { get; set; }
            public string BusinessName { get; set; }
        }
    }
}
