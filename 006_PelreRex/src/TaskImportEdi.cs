/*
 * Runs the data exchanges configured for one scheduled task against the company database named by
 * the societate field. Run sets societate from the task's first company row, which every later
 * query and procedure name depends on, then calls DispatchEdiProviders. That loop reads each
 * provider linked to the task and picks a handler by protocol and format. Most handlers fetch
 * content over FTP, SFTP, folders, mail or HTTPS and pass it to a stored procedure through
 * ImportaContinutString or its stream and package variants; the rest push labels or room rates
 * out. Handlers log and notify their own failures, and processed files go to Importate or
 * Neimportate folders according to the procedure's result.
 */
using System;
using System.Data;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using MimeKit;
using Serilog.Extensions.Logging;
using System.Data.Common;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace PelreRex
{
    /// <summary>
    /// Its only instance state is societate; _taskInfo, _log and _token are inherited from
    /// TaskMain. Every handler reads societate, so Run must set it before any other method runs.
    /// </summary>
    class TaskImportEdi : TaskMain
    {
        /// <summary>
        /// Any exception that escapes is notified and then rethrown, so the caller still sees the
        /// failure. DispatchEdiProviders catches its own errors, so this catch mostly sees failures
        /// from the company lookup and the update check.
        /// </summary>
        protected override async Task Run()
        {
			try
			{
				// Only the first selected company is used; any further rows returned for the task
				// are ignored.
				DataTable dtSoc = _taskInfo.GetSocietatiTask();
				if (dtSoc.Rows.Count == 0)
				{
					_log.Information("Nu exista societate selectata pt. acest task");
					return;
				}

				// Every SQL statement below is built as [societate].dbo..., so this value must be
				// set before dispatch. If the column is NULL, ToString gives an empty string, and
				// the later statements fail on a bracketed empty name.
				societate = dtSoc.Rows[0]["denumire"].ToString().Trim();

				// Stops the whole run without notifying when the helper reports the company
				// database as updating or not updated. The helper receives the logger, so it
				// writes any message itself.
				if (Utile.IsUpdatingOrNotUpdated(societate, _log))
				{
					return;
				}

				await DispatchEdiProviders();
			}
			catch (Exception ex)
			{
				// If the failure happened before societate was assigned, the notification carries
				// an empty company name.
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
				throw;
			}
		}

		/// <summary>
		/// For each provider linked to this task, reads its settings from the company view and
		/// calls exactly one handler. A missing provider, or one with neither an import nor an
		/// export procedure, is skipped with a log line. An exception that escapes a handler ends
		/// the loop through the outer catch, so the task's remaining providers are not processed in
		/// that run.
		/// </summary>
		private async Task DispatchEdiProviders()
		{
			try
			{
				// The task-to-provider links live in the xecutive database and are keyed by the
				// task id. The id is numeric, so the interpolated text is a plain number.
				DataTable dtTask = Sql.ExecuteQuery($"SELECT id_edi, denumire FROM [xecutive].[dbo].[tasks_edi] WHERE id_task = {_taskInfo.Id}");

				foreach (DataRow rowTaskEDI in dtTask.Rows)
				{
					int idEdi = (int)rowTaskEDI["id_edi"];

					// Only providers that are active and also enabled for scheduling (activ and
					// activ_prog) are returned. A gln_part of 0 becomes an empty string; any other
					// value goes through dbo.string. An inactive or deleted provider therefore
					// yields no rows and hits the skip branch below.
					DataTable dtEdi = Sql.ExecuteQuery(@$"SELECT DISTINCT id, denumire, format, protocol, cale, utilizator, parola, cale_cheie_privata, masca, procedura_import, procedura_export, per_disp, cui_part, 
                                                                         IIF(gln_part = 0, '', [{societate}].dbo.string(gln_part)) AS gln_part, id_esl,
                                                                         data_start, access_token, refresh_token, cale_download
                                                             FROM [{societate}].[dbo].[EdiProviders_view] 
                                                             WHERE id = {idEdi} AND activ = 1 AND activ_prog = 1");
					string? denumire = "";

					if (dtEdi.Rows.Count > 0)
					{
						denumire = dtEdi.Rows[0]["denumire"].ToString().Trim();
						_log.Information("A fost gasit '{denumire}' in Mesaje EDI", denumire);
					}
					else
					{
						_log.Information("Mesajul EDI '{denumire}' (id={id_edi}) din Activitati programate nu a fost gasit in Mesaje EDI", rowTaskEDI["denumire"].ToString().Trim(), idEdi);
						continue;
					}

					// DISTINCT collapses identical rows from the view, and only the first
					// remaining row is used.
					DataRow dtEdiRow = dtEdi.Rows[0];

					// Field<string> returns null for a NULL column, so Trim throws here. That
					// exception reaches the outer catch and ends the loop for the remaining
					// providers.
					string format = dtEdiRow.Field<string>("format").Trim();
					string proceduraImport = dtEdiRow.Field<string>("procedura_import").Trim();
					string proceduraExport = dtEdiRow.Field<string>("procedura_export").Trim();

					// Handlers that ignore the procedure name, such as the ESL exports and the
					// token refresh, still need one of the two procedure columns filled in, or
					// they are never reached.
					if (proceduraImport == "" && proceduraExport == "")
					{
						_log.Information("Formatul {formatEdi} nu este implementat", format);
						continue;
					}

					string protocol = dtEdiRow.Field<string>("protocol").Trim();
					string cale = dtEdiRow.Field<string>("cale").Trim();
					string utilizator = dtEdiRow.Field<string>("utilizator").Trim();
					string parola = dtEdiRow.Field<string>("parola").Trim();
					string masca = dtEdiRow.Field<string>("masca").Trim();
					string formatEdi = dtEdiRow.Field<string>("format").Trim();
					string cui = dtEdiRow["cui_part"].ToString().Trim();
					string gln = dtEdiRow["gln_part"].ToString().Trim();
					// per_disp is a day count. The PatriaBank and Aplxpert handlers use it as how
					// many days back their request window starts.
					short perioada = Convert.ToInt16(dtEdiRow["per_disp"]);
					// A NULL id_esl becomes 0, and 0 disables the three ESL branches below.
					decimal idEsl = (dtEdiRow["id_esl"] == DBNull.Value ? 0 : (decimal)dtEdiRow["id_esl"]);
					string caleCheiePrivata = dtEdiRow["cale_cheie_privata"].ToString().Trim();
					// These three are kept as object so that DBNull survives to the Wolt handler,
					// which tests data_start against DBNull.Value.
					object startDate = dtEdiRow["data_start"];
					object access_token = dtEdiRow["access_token"];
					object refresh_token = dtEdiRow["refresh_token"];
					string caleDownload = dtEdiRow["cale_download"].ToString().Trim();

					// Protocol values are compared exactly and case-sensitively. A value not
					// listed here matches no case, so the provider is silently skipped.
					switch (protocol)
					{
						case "ftp":
							// The "CustomFn-PachetDate" format gathers files of several kinds into
							// one temporary table and imports them with a single procedure call.
							// Every other FTP format imports its files one by one.
							if (formatEdi == "CustomFn-PachetDate")
							{
								await Import_FTP_PachetDate_Async(protocol, cale, utilizator, parola, masca, proceduraImport, idEdi);
							}
							else
							{
								await Import_FTP(protocol, cale, utilizator, parola, masca, proceduraImport, idEdi, caleDownload, denumire);
							}

							break;

						case "ftps":
							if (formatEdi == "CustomFn-PachetDate")
							{
								await Import_FTP_PachetDate_Async(protocol, cale, utilizator, parola, masca, proceduraImport, idEdi);
							}
							else
							{
								await Import_FTP(protocol, cale, utilizator, parola, masca, proceduraImport, idEdi, caleDownload, denumire);
							}
							break;

						case "sftp":
							await Import_SFTP(cale, utilizator, parola, masca, proceduraImport, caleCheiePrivata, idEdi, caleDownload, denumire);
							break;

						// For local or network folders, the format picks a specialised reader. Any
						// format not listed falls back to Import_FILE, which imports each matching
						// file on its own.
						case "file":
							if (formatEdi == "Lensware-Productie")
							{
								await Import_FILE_Lensware_Prep(cale, masca, utilizator, parola, proceduraImport, idEdi);
							}
							else if (formatEdi == "CustomFn-PachetDate")
							{
								await Import_FILE_PachetDate_Prep_Async(cale, masca, utilizator, parola, proceduraImport, idEdi);
							}
							else if (formatEdi == "Atasamente-Aparate de marcat fiscale")
							{
								await Import_FILE_Arhiva_CasaMarcat_Prep(cale, masca, utilizator, parola, proceduraImport, idEdi);
							}
							else if (formatEdi == "eFactura-MesajeSPV" || formatEdi == "eFactura-MesajeSPV-Cli")
							{
								// This branch runs synchronously and reads no files. Only the
								// procedure and the provider id are used.
								Import_eFactura_MesajeSPV(proceduraImport, idEdi);
							}
							else
							{
								await Import_FILE(cale, masca, utilizator, parola, proceduraImport, idEdi);
							}
							break;

						case "mail":
							// The mail handler reads its own account settings again from the view
							// by id, so none of the values read above are passed to it.
							await Import_EMAIL(idEdi);
							break;

						// The ESL formats need a non-zero idEsl. With idEsl 0 an "ESL-Pricer"
						// provider, for example, matches none of these branches and falls through
						// to the generic Import_HTTPS.
						case "https":
							if (formatEdi == "Metro-API-PRODAT")
							{
								await Import_Metro_API_PRODAT(formatEdi, cale, utilizator, proceduraImport, idEdi);
							}
							else if (formatEdi == "Metro-API-INVOIC")
							{
								await Import_Metro_API_INVOIC(formatEdi, cale, utilizator, proceduraImport, idEdi, gln);
							}
							else if (formatEdi == "ChannelManager-Disponibilitate")
							{
								await Export_YieldplanetAPI_SetRate(cale, utilizator, parola, proceduraImport, idEdi);
							}
							else if (formatEdi == "GITS_PGR")
							{
								await Export_GitsAPI_PGR(cale, utilizator, parola, proceduraImport, idEdi);
							}
							else if (formatEdi == "GITS_EQC")
							{
								await Export_GitsAPI_EQC(cale, utilizator, parola, proceduraImport, idEdi);
							}
							else if (formatEdi == "ESL-Dragon-Guard" && idEsl != 0)
							{
								await Export_ESL_Dragon_Guard(idEsl);
							}
							else if (formatEdi == "ESL-YalaTech" && idEsl != 0)
							{
								await Export_ESL_YalaTech(idEsl);
							}
							else if (formatEdi == "ESL-Pricer" && idEsl != 0)
							{
								await Export_ESL_Pricer(idEsl);
							}
							else if (formatEdi == "ChannelManager-Rezervari")
							{
								await Import_YieldplanetAPI_GetOrders(cale, utilizator, parola, proceduraImport, idEdi);
							}
							else if (formatEdi == "PatriaBank-Extras")
							{
								await Import_PatriaBank_Extras(cale, utilizator, parola, proceduraImport, idEdi, masca, perioada);
							}
							else if (formatEdi == "Aplxpert-FacturaClient")
							{
								await Import_Aplxpert_FacturaClient_Async(cale, proceduraImport, idEdi, perioada);
							}
							else if (formatEdi == "CmdCliLivr-Wolt")
							{
								await Import_CmdCliLivr_Wolt_Async(utilizator, parola, startDate, access_token, refresh_token, proceduraImport, idEdi);
							}
							else
							{
								await Import_HTTPS(cale, masca, utilizator, parola, proceduraImport, idEdi);
							}
							break;

						case "mssql":
							// This call is synchronous; it sends no file content, only a call to
							// the provider's procedure.
							Import_SQL_(cale, masca, proceduraImport, idEdi);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Reached only by errors outside the handlers, such as a failing provider query or
				// a NULL column. It logs, notifies and returns without rethrowing, so Run
				// completes normally.
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// The path runs in this order: load the ESL header row, fetch the server's RSA public key,
		/// log in with the encrypted password, then post all label lines in a single batch bind. A
		/// failure at any step throws into the catch, which logs and notifies, so nothing is
		/// retried.
		/// </summary>
		async Task Export_ESL_Dragon_Guard(decimal idEsl)
		{
            try
            {
                SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@id_esl", idEsl) };
                // Rows[0] throws when no ESL header has this id; the catch at the end reports it.
                DataTable tbEsl = Sql.ExecuteQuery("SELECT denumire, server, utilizator, parola, store_id, data_sync FROM [" + societate + "].dbo.esl WHERE id = @id_esl", sqlParameters);
                DataRow esl = tbEsl.Rows[0];

                _log.Information("Trimitere etichete electronice Dragon Guard pentru documentul '{denumire}'",tbEsl.Rows[0]["denumire"]);

                #region initializare HttpClient
                string server = esl["server"].ToString();
                string utilizator = esl["utilizator"].ToString();
                string parola = esl["parola"].ToString();
                long store_id = Convert.ToInt64(esl["store_id"]);

                HttpClient http = Program.HttpClientFactory.CreateClient("edi");
                http.BaseAddress = new Uri(Path.TrimEndingDirectorySeparator(server) + "/zk/");
                #endregion

                #region login
                HttpResponseMessage response;
                string responseStr;
                JsonElement responseRoot, proprietate;

                //Get RSA PublicKey
                http.DefaultRequestHeaders.Add("Language", "en");
                // The Language header is added before any request because later requests reuse the
                // client's default headers.
                response = await http.GetAsync("user/getErpPublicKey");
                response.EnsureSuccessStatusCode();
                responseStr = await response.Content.ReadAsStringAsync();
                responseRoot = JsonDocument.Parse(responseStr).RootElement;
                proprietate = responseRoot.GetProperty("success");
                // The key is accepted only when success is true and code equals 10000; code is
                // read only if success is true. Otherwise the server's message becomes the
                // exception text. A missing property makes GetProperty throw, and that also ends
                // in the catch.
                if (!proprietate.GetBoolean() || !(proprietate = responseRoot.GetProperty("code")).GetInt32().Equals(10000))
                {
                    proprietate = responseRoot.GetProperty("message");
                    throw new Exception(proprietate.GetString());
                }

                // Encrypt password with RSA public key
                proprietate = responseRoot.GetProperty("data");
                // The data property holds the key as Base64 text; CriptareRsa decodes it and
                // returns the encrypted password as Base64.
                string publicKey = proprietate.GetString();
                var login = JsonContent.Create(new { erpCode = utilizator, loginType = 3, password = CriptareRsa(publicKey, parola) });

                //Login
                response = await http.PostAsync("user/login", login);
                response.EnsureSuccessStatusCode();
                responseStr = await response.Content.ReadAsStringAsync();
                responseRoot = JsonDocument.Parse(responseStr).RootElement;
                proprietate = responseRoot.GetProperty("success");
                // Login accepts code 10000 or 14014 when success is true; any other code throws
                // with the server's message.
                if (!proprietate.GetBoolean() || !((proprietate = responseRoot.GetProperty("code")).GetInt32() == 10000 || proprietate.GetInt32() == 14014))
                {
                    proprietate = responseRoot.GetProperty("message");
                    throw new Exception(proprietate.GetString());
                }
                proprietate = responseRoot.GetProperty("data");
                proprietate = proprietate.GetProperty("token");
                string token = proprietate.GetString();

                // The token is sent as the whole Authorization value, with no scheme prefix, on
                // every request after this one.
                http.DefaultRequestHeaders.Add("Authorization", token);
                #endregion

                #region trimitere etichete
                sqlParameters = new SqlParameter[] { new SqlParameter("@id_esl", idEsl) };
                // The query keeps only lines that have a label code, so each element of the bind
                // list has a non-empty barcode.
                var tbEslLinii = Sql.ExecuteQuery("SELECT * FROM [" + societate + "].dbo.esl_lin_view WHERE id_ant = @id_esl AND cod_eticheta != ''", sqlParameters);

                // Create the list of barcodes to be bound
                var batchBindPayload = tbEslLinii.AsEnumerable().Select(x =>
                {
                    // Each line becomes one entry binding a single product to one label. Every
                    // column cast below with (decimal) throws InvalidCastException on NULL, which
                    // aborts the whole export.
                    string barcode = x["cod_eticheta"].ToString().Trim();
                    string itemId = x["cod_ext"].ToString().Trim();
                    string? eslId = "default";
                    // An empty cod_sablon is sent as "default", the same value used for eslId.
                    string? templateName = x["cod_sablon"].ToString().Trim() == "" ? "default" : x["cod_sablon"].ToString().Trim();
                    string? itemName = x["item_title"].ToString();
                    string? shortName = x["denpr_scurta"].ToString();
                    string? itemUnit = x["um"].ToString();
                    string? itemBarcode = x["cod_qr"].ToString();
                    string? additionalInfo = x["specificatii"].ToString();
                    // Prices are sent as integers in hundredths and the cast truncates. For
                    // example, 12.345 becomes 1234.5 and then 1234; 12.34 becomes 1234.
                    int currentPrice = (int)((decimal)x["pret_vanz"] * 100);
                    int originalPrice = (int)((decimal)x["pret_orig"] * 100);
                    int memberPrice = (int)((decimal)x["pret_vip"] * 100);
                    // Stock is also multiplied by 100 but stays decimal, so 3.5 is sent as 350.0.
                    decimal stockCount = ((decimal)x["stoc"] * 100);
                    // NULL start or end dates are serialised as JSON null.
                    DateTime? activeTime = x["data_inc"] != DBNull.Value ? (DateTime)x["data_inc"] : null;
                    DateTime? deactiveTime = x["data_fin"] != DBNull.Value ? (DateTime)x["data_fin"] : null;
                    string? itemAdvText = x["text_promo"].ToString();

                    return new
                    {
                        barcode,
                        goodBindList = new[] {
                            new {
                                itemId,
                                eslId,
                                templateName,
                                itemName,
                                shortName,
                                itemUnit,
                                itemBarcode,
                                additionalInfo,
                                currentPrice,
                                originalPrice,
                                memberPrice,
                                stockCount,
                                activeTime,
                                deactiveTime,
                                itemAdvText
                            }
                        }
                    };
                }).ToArray();
                // store_id is sent as storeVersion. Every line goes in one request, unlike
                // YalaTech's batches of 200.
                var batchBindContent = JsonContent.Create(new { storeVersion = store_id, bindList = batchBindPayload });
                response = await http.PostAsync("erp/esl/batchBind", batchBindContent);
                response.EnsureSuccessStatusCode();
                responseStr = await response.Content.ReadAsStringAsync();
                responseRoot = JsonDocument.Parse(responseStr).RootElement;
                // On failure, the raw data element is appended to the message so the notification
                // shows which entries the server rejected.
                if (!(proprietate = responseRoot.GetProperty("success")).GetBoolean())
                {
                    proprietate = responseRoot.GetProperty("message");
                    string message = proprietate.GetString();
                    proprietate = responseRoot.GetProperty("data");
                    throw new Exception(message + Environment.NewLine + proprietate.GetRawText());
                }

                _log.Information("Au fost trimise cu succes etichete electronice Dragon Guard pentru documentul '{denumire}'", tbEsl.Rows[0]["denumire"]);
                #endregion
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
                Utile.Notificare(_taskInfo, "Eroare export etichete electronice Dragon Guard", ex.Message, TipLog.Error, societate, "", true);
            }
        }

		/// <summary>
		/// Pushes products first, then label bindings, in batches of 200. The login headers are
		/// computed once, before the first request. A failed batch throws, so products may be saved
		/// while bindings are not sent.
		/// </summary>
		async Task Export_ESL_YalaTech(decimal idEsl)
		{
            
            try
            {
                SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@id_esl", idEsl) };
                DataTable tbEsl = Sql.ExecuteQuery("SELECT denumire, server, utilizator, parola, store_id FROM [" + societate + "].dbo.esl WHERE id = @id_esl", sqlParameters);
                DataRow esl = tbEsl.Rows[0];

                _log.Information("Trimitere etichete electronice YalaTech pentru documentul '{denumire}'",tbEsl.Rows[0]["denumire"]);

                #region initializare HttpClient
                string server = esl["server"].ToString();
                string utilizator = esl["utilizator"].ToString();
                string parola = esl["parola"].ToString();

                HttpClient http = Program.HttpClientFactory.CreateClient("edi");
                http.BaseAddress = new Uri(Path.TrimEndingDirectorySeparator(server) + "/open/");
                //Login
                http.DefaultRequestHeaders.Add("veryText", string.Concat(MD5.HashData(System.Text.Encoding.ASCII.GetBytes($"{parola}{DateTime.Now:yyyy-MM-dd}")).Select(x => x.ToString("x2"))));
                http.DefaultRequestHeaders.Add("merchantCode", utilizator);
                http.DefaultRequestHeaders.Add("type", "1");
                #endregion

                #region trimitere etichete
                sqlParameters = new SqlParameter[] { new SqlParameter("@id_esl", idEsl) };
                // Lines come from the same view as the other ESL exports, filtered on a non-empty
                // label code.
                var tbEslLinii = Sql.ExecuteQuery("SELECT * FROM [" + societate + "].dbo.esl_lin_view WHERE id_ant = @id_esl AND cod_eticheta != ''", sqlParameters);

                // Create the list of barcodes to be bound
                var prodList = tbEslLinii.AsEnumerable().Select(x => new {
                    categoryCode = x["cod_ext"].ToString().Trim(),
                    goodsCode = x["cod_ext"].ToString().Trim(),
                    goodsName = x["item_title"].ToString(),
                    categoryName = x["den_clasa"].ToString(),
                    categoryId = (decimal)x["id_clasa"],
                    unit = x["um"].ToString(),
                    goodsPrice = (decimal)x["pret_vanz"],
                    goodsPrice1 = (decimal)x["pret_orig"],
                    goodsPrice2 = (decimal)x["pret_vip"],
                    barCodeStr = x["cod_qr"].ToString(),
                    goodsDesc = x["specificatii"].ToString(),
                    inventory = (decimal)x["stoc"]
                }).ToArray();
                // skip moves forward by 200 only after a successful response; a failure throws, so
                // the loop cannot spin. For example, 450 products are sent as three posts of 200,
                // 200 and 50.
                int skip = 0;
                while(skip < prodList.Length)
                {
                    var goodsList = prodList.Skip(skip).Take(200).ToArray();
                    var httpResponse = await http.PostAsJsonAsync("saveOrGoods", goodsList);
                    using (httpResponse)
                    {
                        httpResponse.EnsureSuccessStatusCode();

                        var responseBody = await httpResponse.Content.ReadAsStringAsync();
                        var responseJSON = JsonDocument.Parse(responseBody).RootElement;
                        if (!responseJSON.GetProperty("success").GetBoolean())
                        {
                            throw new Exception(responseJSON.GetProperty("errorMsg").GetString() + Environment.NewLine + responseJSON.GetProperty("data").GetRawText());
                        }
                        else
                        {
                            skip += 200;
                        }
                    }
                }

                // Each binding sends the label code, the template at the top level, and a one-item
                // goods list that pairs the product code with the same template.
                var bindList = tbEslLinii.AsEnumerable().Where(x => x["cod_eticheta"].ToString().Trim() != "").Select(x => new {
                    styleCode = x["cod_eticheta"].ToString().Trim(),
                    cod_sablon = x["cod_sablon"].ToString().Trim(),
                    goodsNmList = new[] { new {
                        goodsCode = x["cod_ext"].ToString().Trim(),
                        templateCode = x["cod_sablon"].ToString().Trim()
                    }}
                }).ToArray();
                // Same batching as the product loop. It starts only after every product batch has
                // succeeded.
                skip = 0;
                while(skip < bindList.Length)
                {
                    var bindSubList = bindList.Skip(skip).Take(200).ToArray();
                    var httpResponse = await http.PostAsJsonAsync("labelBinding", bindSubList);
                    using (httpResponse)
                    {
                        httpResponse.EnsureSuccessStatusCode();

                        var responseBody = await httpResponse.Content.ReadAsStringAsync();
                        var responseJSON = JsonDocument.Parse(responseBody).RootElement;
                        if (!responseJSON.GetProperty("success").GetBoolean())
                        {
                            throw new Exception(responseJSON.GetProperty("errorMsg").GetString() + Environment.NewLine + responseJSON.GetProperty("data").GetRawText());
                        }
                        else
                        {
                            skip += 200;
                        }
                    }
                }
                
                _log.Information("Au fost trimise cu succes etichete electronice YalaTech pentru documentul '{denumire}'", tbEsl.Rows[0]["denumire"]);
                #endregion
			}
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
                Utile.Notificare(_taskInfo, "Eroare export etichete electronice YalaTech", ex.Message, TipLog.Error, societate, "", true);
            }
        }

		/// <summary>
		/// Works one line at a time: a PATCH upserts the item, then a POST links it to its label. A
		/// failed PATCH throws and stops the remaining lines; a failed link is only logged and the
		/// loop continues.
		/// </summary>
		async Task Export_ESL_Pricer(decimal idEsl)
		{
            
            try
            {
                SqlParameter[] sqlParameters = new SqlParameter[]
                    { new SqlParameter("@id_esl", idEsl) };
                DataTable tbEsl = Sql.ExecuteQuery("SELECT denumire, server, utilizator, parola, store_id FROM [" + societate + "].dbo.esl WHERE id = @id_esl", sqlParameters);
                DataRow esl = tbEsl.Rows[0];

                _log.Information("Trimitere etichete electronice Pricer pentru documentul '{denumire}'",tbEsl.Rows[0]["denumire"]);

                #region initializare HttpClient
                string server = esl["server"].ToString();
                string utilizator = esl["utilizator"].ToString();
                string parola = esl["parola"].ToString();

                HttpClient http = Program.HttpClientFactory.CreateClient("edi");
                http.BaseAddress = new Uri(Path.TrimEndingDirectorySeparator(server) + "/api/public/core/v1/");
                // Basic authentication sends utilizator:parola, UTF-8 encoded and then Base64
                // encoded.
                http.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(utilizator + ":" + parola)));
                #endregion

                #region trimitere etichete
                sqlParameters = new SqlParameter[] { new SqlParameter("@id_esl", idEsl) };
                var tbEslLinii = Sql.ExecuteQuery("SELECT * FROM [" + societate + "].dbo.esl_lin_view WHERE id_ant = @id_esl AND cod_eticheta != ''", sqlParameters);

                foreach (DataRow esl_lin in tbEslLinii.Rows)
                {
                    // populez doar template-ul principal
                    string templName = "";
                    // cod_sablon may list templates separated by commas. A single name is used as
                    // given. With two or more, the second is chosen when the sale price is below
                    // the original price, otherwise the first. For example, "A,B" with 8.00 below
                    // 10.00 gives "B". An empty value splits into one empty string, so the
                    // template sent is "".
                    string[] templList = esl_lin["cod_sablon"].ToString().Trim().Split(',');
                    if (templList.Length == 1)
                        templName = templList[0];
                    else if (templList.Length >= 2)
                        templName = (decimal)esl_lin["pret_vanz"] < (decimal)esl_lin["pret_orig"] ? templList[1] : templList[0];

                    var itemPayload = new
                    {
                        itemId = esl_lin["cod_ext"].ToString().Trim(),
                        itemName = esl_lin["item_title"].ToString(),
                        categoryName = esl_lin["den_clasa"].ToString(),
                        price = (decimal)esl_lin["pret_vanz"],
                        template = templName,
                        attributes = new { unit = esl_lin["um"].ToString().Trim() }
                    };

                    // The item id in the path is the trimmed cod_ext. A non-success status throws
                    // and ends the export.
                    var response = await http.PatchAsJsonAsync("items/" + itemPayload.itemId, itemPayload);
                    response.EnsureSuccessStatusCode();


                    var bindPayload = new
                    {
                        barcode = esl_lin["cod_eticheta"].ToString().Trim(),
                        itemId = itemPayload.itemId
                    };

                    response = await http.PostAsJsonAsync("labels/link-single", bindPayload);
                    // Only status 200 counts as linked. For any other status the body is parsed
                    // for its status field and logged. A body that is not JSON makes Parse throw,
                    // which ends the loop through the catch.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        
                        string responseStr = await response.Content.ReadAsStringAsync();
                        JsonElement responseRoot = JsonDocument.Parse(responseStr).RootElement;
                        responseRoot = responseRoot.GetProperty("status");
                        String responseStatus = responseRoot.GetString();
                        _log.Error("Eroare la asocierea produsului {a} ({b}) cu eticheta {c}: {s}",bindPayload.itemId, itemPayload.itemName, bindPayload.barcode ,responseStatus);
                        
                    }
                }
                #endregion
			}
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
                Utile.Notificare(_taskInfo, "Eroare export etichete electronice Pricer", ex.Message, TipLog.Error, societate, "", true);
            }
        }

		/// <summary>
		/// Sends availability and rates row by row. A fixed procedure (not proceduraImport) returns
		/// one row per request, with BodyContent and data_trimitere. After each accepted response,
		/// the matching availability days are stamped with data_trans. A rejected rate is logged
		/// and skipped; a transport or parse error stops the remaining rows.
		/// </summary>
		async Task Export_YieldplanetAPI_SetRate(string cale, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@id_EdiProvider", idEdi) };
				// The procedure receives the provider id and builds the complete XML request
				// bodies itself.
				DataTable dtExport = Sql.ExecuteQuery($"[{societate}].[dbo].EDI_Export_HTCamere_ChannelManager", sqlParameters, CommandType.StoredProcedure);
				string postUrl = "https://secure.yieldplanet.com/XmlServices/ChannelManager/v3.6.asmx";

				HttpClient http = Program.HttpClientFactory.CreateClient("edi");

				foreach (DataRow row in dtExport.Rows)
				{
					// The request content and response are disposed at the end of each iteration,
					// so connections are released row by row.
					using var requestContent = new StringContent(row["BodyContent"].ToString(), Encoding.UTF8, "text/xml");
					using var httpResponse = await http.PostAsync(postUrl, requestContent);

					string responseMessage = await httpResponse.Content.ReadAsStringAsync();

					// A non-success HTTP status throws past the inner handler to the outer catch,
					// so the remaining rows of this run are not sent.
					if (!httpResponse.IsSuccessStatusCode)
					{
						throw new Exception(responseMessage);
					}

					// Any parse or update error in this block is rethrown with the raw response
					// XML attached, and this also ends the row loop.
					try
					{
						// The same namespace is used to read the response and to re-read the
						// request. Request bodies must therefore use it too, or First throws.
						XNamespace ns = (XNamespace)"XmlServices";
						XElement setRateResultElement = XDocument.Parse(responseMessage).Root.Descendants(ns + "SetRateResult").First();
						XElement statusElement = setRateResultElement.Element(ns + "Status");
						bool success = bool.Parse(statusElement.Element(ns + "Success").Value);

						string requestBody = (string)row["BodyContent"];
						XDocument innerXMLRequest = XDocument.Parse(requestBody);

						// The dates and room are read back from the request just sent, because the
						// success response does not repeat them. Time parts are dropped, and
						// Convert uses the current culture.
						DateTime dateFrom = Convert.ToDateTime(innerXMLRequest.Descendants(ns + "request").First().Element(ns + "DateFrom").Value).Date;
						DateTime dateTo = Convert.ToDateTime(innerXMLRequest.Descendants(ns + "request").First().Element(ns + "DateTill").Value).Date;
						string roomId = innerXMLRequest.Descendants(ns + "request").First().Element(ns + "RoomId").Value;

						// A rejected rate is logged with the room, the period, the error and the
						// full request, and then skipped. Its days keep their old data_trans, so a
						// later run sends them again.
						if (!success)
						{
							string errorMsg = statusElement.Element(ns + "ErrorMsg").Value;

							_log.Error("{V}", "RoomId: " + roomId.ToString() + ", Perioada: " + dateFrom.ToString("dd.MM.yyyy") + " - " + dateTo.ToString("dd.MM.yyyy") + ", Eroare: " + errorMsg + ", XML trimis: " + requestBody);
							continue;
						}

						sqlParameters = new SqlParameter[]
						{
							new SqlParameter("@id_edi", idEdi),
							new SqlParameter("@data1", dateFrom),
							new SqlParameter("@data2", dateTo),
							new SqlParameter("@room_id", roomId),
							new SqlParameter("@data_trans", row["data_trimitere"]),
						};

						// The joins limit the update to the provider's building and the room type
						// whose id_extern matches. BETWEEN includes both ends, so DateFrom 1
						// through DateTill 3 stamps days 1, 2 and 3.
						Sql.ExecuteNonQuery($@"UPDATE d SET d.data_trans = @data_trans
                                                                FROM [{societate}].[dbo].[ht_tipcamera_disponibilitate] d
                                                                INNER JOIN [{societate}].[dbo].[ht_tipcamera] t 
                                                                    ON d.pl_tipcamera = t.pct_lcr AND d.id_tipcamera = t.id
                                                                INNER JOIN [{societate}].[dbo].[EdiProviders] e 
                                                                    ON e.id = @id_edi AND d.pl_cladire = e.pl_cladire AND d.id_cladire = e.id_cladire
                                                                WHERE t.id_extern = @room_id AND d.[data] BETWEEN @data1 AND @data2", sqlParameters, CommandType.Text);
					}
					catch (Exception ex)
					{
						throw new Exception($"Eroare prelucrare raspuns SetRate: {ex.Message}, XML:{responseMessage}");
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// The procedure returns the JSON body to send. The raw response is then passed back to a
		/// second procedure along with the task id, so the database records the outcome. A
		/// non-success status throws before that second call.
		/// </summary>
		async Task Export_GitsAPI_PGR(string cale, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@id_EdiProvider", idEdi) };
				string jsonString = Sql.ExecuteScalar<string>($"[{societate}].[dbo].[EDI_Export_GITS_PGR]", sqlParameters, CommandType.StoredProcedure);

				HttpClient http = Program.HttpClientFactory.CreateClient("edi");
				using var requestContent = new StringContent(jsonString, Encoding.UTF8, "application/json");
				using var httpResponse = await http.PostAsync($"{cale}/PGR/api/PGR", requestContent);

				string jsonResponse = await httpResponse.Content.ReadAsStringAsync();
				if (!httpResponse.IsSuccessStatusCode)
					throw new Exception(jsonResponse);

				sqlParameters = new SqlParameter[] {
					new SqlParameter("@jsonData", jsonResponse),
					new SqlParameter("@id_task", _taskInfo.Id),
				};

				Sql.ExecuteNonQuery($"[{societate}].[dbo].[EDI_Export_GITS_PGR_response]", sqlParameters, CommandType.StoredProcedure);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare export edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Same request and response shape as Export_GitsAPI_PGR, using the EQC procedures and
		/// path.
		/// </summary>
		async Task Export_GitsAPI_EQC(string cale, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@id_EdiProvider", idEdi) };
				string jsonString = Sql.ExecuteScalar<string>($"[{societate}].[dbo].[EDI_Export_GITS_EQC]", sqlParameters, CommandType.StoredProcedure);

				HttpClient http = Program.HttpClientFactory.CreateClient("edi");
				using var requestContent = new StringContent(jsonString, Encoding.UTF8, "application/json");
				using var httpResponse = await http.PostAsync($"{cale}/EQC/api/EQC", requestContent);

				string jsonResponse = await httpResponse.Content.ReadAsStringAsync();
				if (!httpResponse.IsSuccessStatusCode)
					throw new Exception(jsonResponse);

				sqlParameters = new SqlParameter[] {
					new SqlParameter("@jsonData", jsonResponse),
					new SqlParameter("@id_task", _taskInfo.Id),
				};

				Sql.ExecuteNonQuery($"[{societate}].[dbo].[EDI_Export_GITS_EQC_response]", sqlParameters, CommandType.StoredProcedure);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare export edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Runs in this order: one procedure builds the request XML; the response is imported by a
		/// second procedure, which returns a confirmation XML; the confirmation is posted; finally
		/// availability is re-sent through the first active ChannelManager-Disponibilitate
		/// provider, so rooms just booked are updated.
		/// </summary>
		async Task Import_YieldplanetAPI_GetOrders(string cale, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				SqlParameter[] sqlParameters = new SqlParameter[] { new SqlParameter("@id_EdiProvider", idEdi) };
				string xmlContent = Sql.ExecuteScalar<string>($"[{societate}].[dbo].EDI_Import_HTComenzi_ChannelManager_params", sqlParameters, CommandType.StoredProcedure);
				string postUrl = "https://secure.yieldplanet.com/XmlServices/ChannelManager/v3.6.asmx";

				HttpClient http = Program.HttpClientFactory.CreateClient("edi");
				using var requestContent = new StringContent(xmlContent, Encoding.UTF8, "text/xml");
				using var response = await http.PostAsync(postUrl, requestContent);

				string xmlRaspuns = await response.Content.ReadAsStringAsync();
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception(xmlRaspuns);
				}

				// @numeFisier receives the last segment of cale, as Path.GetFileName takes it from
				// a URL-like string.
				sqlParameters = new SqlParameter[]
				{
					new SqlParameter("@numeFisier", Path.GetFileName(cale)),
					new SqlParameter("@continutFisier", xmlRaspuns),
					new SqlParameter("@id_EdiProvider", idEdi),
				};

				_log.Information("Start import rezervari");
				// The import procedure's scalar result is reused as the confirmation request body.
				xmlContent = Sql.ExecuteScalar<string>($"[{societate}].[dbo].EDI_Import_HTComenzi_ChannelManager", sqlParameters, CommandType.StoredProcedure);
				_log.Information("Finalizat import rezervari cu succes");

				using var contentConf = new StringContent(xmlContent, Encoding.UTF8, "text/xml");
				using var responseConf = await http.PostAsync(postUrl, contentConf);

				string xmlRaspunsConf = await responseConf.Content.ReadAsStringAsync();
				// By this point the reservations are already imported, so a failed confirmation
				// only throws into the notification; the import is not undone.
				if (!responseConf.IsSuccessStatusCode)
				{
					throw new Exception(xmlRaspunsConf);
				}

				#region trimitere disponibilitate dupa rezervari
				// If several active availability providers exist, only the first row returned is
				// used.
				DataTable dtExport = Sql.ExecuteQuery($@"SELECT DISTINCT id, denumire, cale, utilizator, parola, procedura_export
                                                                            FROM [{societate}].[dbo].[EdiProviders_view] 
                                                                            WHERE format = 'ChannelManager-Disponibilitate' AND activ = 1 AND activ_prog = 1");
				_log.Information("START <Trimitere disponibilitate dupa import rezervari>");
				if (dtExport.Rows.Count > 0)
				{
					_log.Information("Gasit <{denumire}> in Mesaje EDI", dtExport.Rows[0]["denumire"]);
				}
				else
				{
					_log.Information("Mesaj EDI negasit");
					_log.Information("STOP <Trimitere disponibilitate dupa import rezervari>");
					return;
				}

				DataRow dtExportRow = dtExport.Rows[0];

				int EdiDisponibilitateId = Convert.ToInt32(dtExportRow["id"]);
				string EdiDisponibilitateCalePost_ = dtExportRow.Field<string>("cale").Trim();
				string EdiDisponibilitateUtilizator = dtExportRow.Field<string>("utilizator").Trim();
				string EdiDisponibilitateParola = dtExportRow.Field<string>("parola").Trim();
				string EdiDisponibilitateprocedura_export = dtExportRow.Field<string>("procedura_export").Trim();

				// Export_YieldplanetAPI_SetRate catches its own errors, so the STOP line below is
				// still logged when sending fails.
				await Export_YieldplanetAPI_SetRate(EdiDisponibilitateCalePost_, EdiDisponibilitateUtilizator, EdiDisponibilitateParola, EdiDisponibilitateprocedura_export, EdiDisponibilitateId);
				_log.Information("STOP <Trimitere disponibilitate dupa import rezervari>");
				#endregion
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, "", "", true);
			}
		}

		/// <summary>
		/// Downloads matching files from the remote folder only (subfolders are excluded) into
		/// caleDownload, deletes each downloaded remote file, then imports every matching local
		/// file and moves it to importate or neimportate. The import step also picks up matching
		/// files left in caleDownload by earlier runs.
		/// </summary>
		async Task Import_FTP(string protocol, string caleFTP, string utilizator, string parola, string masca, string proceduraImport, int idEdi, string caleDownload, string denumire)
		{
			try
			{
				#region descarc fisierele de pe ftp
				var uri = caleFTP.StartsWith("ftp://") || caleFTP.StartsWith("ftps://") ? new Uri(caleFTP) : new Uri(protocol + "://" + caleFTP);

				if (string.IsNullOrWhiteSpace(caleDownload))
				{
					// With no configured folder, the default is edi\<societate>\<id>-<denumire>
					// next to the executable. It is saved to EdiProviders so later runs reuse the
					// same folder; for example, id 7 named "Comenzi" gives
					// ...\edi\<societate>\7-Comenzi.
					caleDownload = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), "edi", societate, idEdi.ToString().Trim() + "-" + denumire);
					Sql.ExecuteNonQuery($"UPDATE [{societate}].dbo.EdiProviders SET cale_download = @cale_download WHERE id = @id", new SqlParameter[]
					{
						new SqlParameter("@cale_download", caleDownload),
						new SqlParameter("@id", idEdi)
					});
				}

				string impDir = Path.Combine(caleDownload, "importate");
				string neimpDir = Path.Combine(caleDownload, "neimportate");

				_log.Information("Verific directorul " + impDir);
				// CreateDirectory also creates any missing parent, caleDownload included, and does
				// nothing when the folder already exists.
				System.IO.Directory.CreateDirectory(impDir);
				_log.Information("Verific directorul " + neimpDir);
				System.IO.Directory.CreateDirectory(neimpDir);
				using var ftp = new FluentFTP.AsyncFtpClient(uri.Host, utilizator, parola, uri.Port);
				// ftps uses explicit TLS; any other scheme leaves the choice to the library.
				// SslProtocols.None lets the operating system pick the TLS version.
				ftp.Config.EncryptionMode = uri.Scheme == Uri.UriSchemeFtps ? FluentFTP.FtpEncryptionMode.Explicit : FluentFTP.FtpEncryptionMode.Auto;
				ftp.Config.ValidateAnyCertificate = false;
				ftp.Config.SslProtocols = System.Security.Authentication.SslProtocols.None;
				ftp.Logger = new FluentFTP.Logging.FtpLogAdapter(new SerilogLoggerFactory(_log).CreateLogger("FTP"));
				await ftp.AutoConnect();

				if (masca == "")
				{
					masca = "*.xml";
				}
				// Turns the wildcard mask into an anchored, case-insensitive regex. The dot is
				// replaced first so that the dots added for * and ? are not bracketed: "ord*.xml"
				// becomes "(?i)^ord.*[.]xml$" and matches "ORD_12.XML". Other regex symbols in the
				// mask are not escaped and keep their regex meaning.
				var pattern = "(?i)^" + masca
					.Replace(".", "[.]")
					.Replace("*", ".*")
					.Replace("?", ".") + "$";

				var rules = new List<FluentFTP.Rules.FtpRule>(1)
				{
					new FluentFTP.Rules.FtpFileNameRegexRule(true, new List<string>(1)
					{
						pattern
					}),
					// only the folder's own files, as the import reads them: any folder name past the folder's path excludes
					new FluentFTP.Rules.FtpFolderRegexRule(false, new List<string>(1) { ".+" }, uri.Segments.Length)
				};
				// Files that already exist locally are skipped rather than overwritten, and no
				// verification is done after download.
				var dirSyncResults = await ftp.DownloadDirectory(caleDownload, uri.LocalPath,
					FluentFTP.FtpFolderSyncMode.Update,
					FluentFTP.FtpLocalExists.Skip,
					FluentFTP.FtpVerify.None,
					rules);
				// Only real downloads that were neither excluded by the rules nor failed are
				// counted and deleted from the server.
				var downloadedFiles = dirSyncResults.Where(f => f.IsDownload && !f.IsSkippedByRule && !f.IsFailed).ToArray();
				_log.Information("Am descarcat {count} fisiere de pe '{AbsolutePath}' cu masca '{masca}' in directorul '{caleDownload}'", downloadedFiles.Length, uri.AbsolutePath, masca, caleDownload);

				foreach (var file in downloadedFiles)
				{
					try
					{
						_log.Information("Sterg fisierul {remote}", file.RemotePath);
						// A failed delete is reported, and the loop continues with the next file.
						await ftp.DeleteFile(file.RemotePath);
					}
					catch (Exception ex)
					{
						_log.Error(ex, "Eroare la stergerea fisierului '{remote}'", file.RemotePath);
						Utile.Notificare(_taskInfo, "Eroare la stergerea fisierului '" + file.RemotePath + "'", ex.Message, TipLog.Error, societate, "", true);
					}
				}
				#endregion

				#region import
				// Only the top level of caleDownload is scanned, so files already moved into
				// importate or neimportate are not seen again. The enumeration is lazy and runs
				// once for Count and again for the loop.
				IEnumerable<string> fisiereCautate = Directory
					.EnumerateFiles(caleDownload)
					.Where(f => Regex.IsMatch(Path.GetFileName(f), pattern));

				_log.Information("Am gasit {count} fisiere pentru import cu masca '{masca}' descarcate in directorul '{caleDownload}'", fisiereCautate.Count(), masca, caleDownload);

				foreach (string fisier in fisiereCautate)
				{
					try
					{
						string fileContent = await File.ReadAllTextAsync(fisier);
						string fileName = Path.GetFileName(fisier);
						// The file name is passed as cale, so the procedure's @numeFisier is the
						// bare name. A false result means the procedure threw; that has already
						// been logged and notified.
						bool succes = ImportaContinutString(fileContent, proceduraImport, fileName, idEdi);

						if (succes)
						{
							_log.Information("Mut fisierul '{f1}' in directorul {f2}", fisier, impDir);
							string dest = Path.Combine(impDir, fileName);
							// Overwrite is on, so a file with the same name from an earlier run is
							// replaced.
							File.Move(fisier, dest, true);
						}
						else
						{
							_log.Information("Mut fisierul '{f1}' in directorul {f2}", fisier, neimpDir);
							string dest = Path.Combine(neimpDir, fileName);
							File.Move(fisier, dest, true);
						}
					}
					catch (Exception ex)
					{
						_log.Error(ex, "Eroare la importul/mutarea fisierului '{fileName}'", fisier);
						Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
					}
				}
				#endregion
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Offers password authentication when a password is set and key authentication when a key
		/// path is set; with both, parola also serves as the key's passphrase. Files are downloaded
		/// one at a time, each deleted remotely only after its download succeeds, then imported
		/// locally as in Import_FTP.
		/// </summary>
		async Task Import_SFTP(string caleSFTP, string utilizator, string parola, string masca, string proceduraImport, string caleCheiePrivata, int idEdi, string caleDownload, string denumire)
		{
			try
			{
				#region descarc fisierele de pe sftp
				var authMethods = new List<Renci.SshNet.AuthenticationMethod>();

				if (!string.IsNullOrWhiteSpace(parola))
				{
					authMethods.Add(new Renci.SshNet.PasswordAuthenticationMethod(utilizator, parola));
				}

				if (!string.IsNullOrWhiteSpace(caleCheiePrivata))
				{
					// A missing key file ends the handler before any connection is opened.
					if (!Path.Exists(caleCheiePrivata))
					{
						throw new Exception("Fisierul pentru cheia privata '" + caleCheiePrivata + "' nu exista");
					}

					Renci.SshNet.PrivateKeyFile privateKeyFile;

					if (string.IsNullOrWhiteSpace(parola))
					{
						privateKeyFile = new Renci.SshNet.PrivateKeyFile(caleCheiePrivata);
					}
					else
					{
						privateKeyFile = new Renci.SshNet.PrivateKeyFile(caleCheiePrivata, parola);
					}

					authMethods.Add(new Renci.SshNet.PrivateKeyAuthenticationMethod(utilizator, privateKeyFile));
				}

				// caleSFTP must not include a scheme. An unregistered scheme like sftp gives Port
				// -1 when none is written, so the standard SSH port 22 is used.
				var uri = new Uri("sftp://" + caleSFTP);
				int port = uri.Port == -1 ? 22 : uri.Port;

				var conn = new Renci.SshNet.ConnectionInfo(uri.Host, port, utilizator, authMethods.ToArray());

				using var sftp = new Renci.SshNet.SftpClient(conn);
				_log.Information("Conectare la {host}", uri.Host);
				await sftp.ConnectAsync(_token);

				// Changing to root first makes the configured path resolve from the server root,
				// not from the login's home folder. For example, "host/in/orders" becomes "/" and
				// then "in/orders".
				await sftp.ChangeDirectoryAsync("/");
				await sftp.ChangeDirectoryAsync(uri.AbsolutePath.TrimStart('/'));

				_log.Information("Director de lucru: {path}", sftp.WorkingDirectory);

				if (string.IsNullOrWhiteSpace(caleDownload))
				{
					caleDownload = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), "edi", societate, idEdi.ToString().Trim() + "-" + denumire);
					Sql.ExecuteNonQuery($"UPDATE [{societate}].dbo.EdiProviders SET cale_download = @cale_download WHERE id = @id", new SqlParameter[]
					{
						new SqlParameter("@cale_download", caleDownload),
						new SqlParameter("@id", idEdi)
					});
				}

				string impDir = Path.Combine(caleDownload, "importate");
				string neimpDir = Path.Combine(caleDownload, "neimportate");

				_log.Information("Verific directorul " + impDir);
				System.IO.Directory.CreateDirectory(impDir);
				_log.Information("Verific directorul " + neimpDir);
				System.IO.Directory.CreateDirectory(neimpDir);

				if (masca == "")
				{
					masca = "*.xml";
				}
				var regex = new Regex("(?i)^" + masca
					.Replace(".", "[.]")
					.Replace("*", ".*")
					.Replace("?", ".") + "$");

				// Only regular files in the working folder whose names match the mask are listed;
				// a null listing becomes an empty array.
				var files = sftp.ListDirectory(".")?.Where(file => file.IsRegularFile && regex.IsMatch(file.Name)).ToArray() ?? [];
				_log.Information("Am gasit {count} fisiere pentru decarcare cu masca '{masca}' in directorul '{WorkingDirectory}'",
					files.Length, masca, sftp.WorkingDirectory);

				foreach (var file in files)
				{
					try
					{
						// Only a bare name is accepted, so Path.Combine stays inside caleDownload.
						// For example, "../x" gives GetFileName "x", which differs from the name,
						// and is rejected.
						if (file.Name != Path.GetFileName(file.Name) || file.Name == "." || file.Name == "..")
						{
							throw new Exception("Numele fisierului '" + file.Name + "' nu este valid");
						}

						string localPath = Path.Combine(caleDownload, file.Name);
						// File.Create replaces any local file with the same name, and the stream
						// is closed before the remote delete.
						await using (var fileStream = File.Create(localPath))
						{
							_log.Information("Descarc fisierul '{fileName}' in {cale}", file.Name, caleDownload);
							sftp.DownloadFile(file.Name, fileStream);
						}

						// The remote file is deleted only after its download finished without an
						// exception; a failed download leaves it on the server for the next run.
						if (sftp.Exists(file.Name))
						{
							_log.Information("Sterg fisierul '{fileName}' din directorul {path}", file.Name, sftp.WorkingDirectory);
							await sftp.DeleteAsync(file.Name);
						}
					}
					catch (Exception ex)
					{
						_log.Error(ex, "Eroare la descarcarea fisierului '{fileName}'", file.Name);
						Utile.Notificare(_taskInfo, "Eroare la descarcarea fisierului '" + file.Name + "'", ex.Message, TipLog.Error, societate, "", true);
					}
				}
				#endregion

				#region import
				IEnumerable<string> fisiereCautate = Directory
					.EnumerateFiles(caleDownload)
					.Where(f => regex.IsMatch(Path.GetFileName(f)));

				_log.Information("Am gasit {count} fisiere pentru import cu masca '{masca}' in directorul '{caleDownload}'", fisiereCautate.Count(), masca, caleDownload);

				foreach (string fisier in fisiereCautate)
				{
					try
					{
						string fileContent = await File.ReadAllTextAsync(fisier);
						string fileName = Path.GetFileName(fisier);
						// Same outcome rule as the FTP import: the procedure's success decides the
						// destination folder, and Move overwrites a same-named file there.
						bool succes = ImportaContinutString(fileContent, proceduraImport, fileName, idEdi);

						if (succes)
						{
							_log.Information("Mut fisierul '{f1}' in directorul {f2}", fisier, impDir);
							string importDestFile = Path.Combine(impDir, fileName);
							File.Move(fisier, importDestFile, true);
						}
						else
						{
							_log.Information("Mut fisierul '{f1}' in directorul {f2}", fisier, neimpDir);
							string neimportDestFile = Path.Combine(neimpDir, fileName);
							File.Move(fisier, neimportDestFile, true);
						}
					}
					catch (Exception ex)
					{
						_log.Error(ex, "Eroare la importul/mutarea fisierului '{fileName}'", fisier);
						Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
					}
				}
				#endregion
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Eroare la importul EDI prin SFTP");
				Utile.Notificare(_taskInfo, "Eroare la importul EDI", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// For a network path, the read runs through Impersonate.RunAsync with the provider's
		/// credentials. A local path runs the helper directly.
		/// </summary>
		async Task Import_FILE(string director, string masca, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				if (Utile.PathIsNetworkPath(director))
				{
					string username = utilizator;
					string domain = Environment.UserDomainName;

					var parts = utilizator.Split(Path.DirectorySeparatorChar);
					if (parts.Length == 2)
					{
						domain = parts[0];
						username = parts[1];
					}

					_log.Information("Login pe retea in directorul {director} cu '{user}'", director, username);
					await Impersonate.RunAsync(username, domain, parola, () => ImportFILEHelper(director, masca, proceduraImport, idEdi));
				}
				else
				{
					_log.Information("Begin ImportFILEHelper");
					await ImportFILEHelper(director, masca, proceduraImport, idEdi);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Imports every file in the folder that matches the mask, one at a time, and moves each to
		/// Importate or Neimportate. It has no catch of its own, so IO errors reach the caller:
		/// Import_FILE or the Lensware reader.
		/// </summary>
		async Task ImportFILEHelper(string director, string masca, string proceduraImport, int idEdi)
		{
			string directorImport = new Uri(director).LocalPath;
			_log.Information("In ImportFILEHelper directorImport={directorImport}", directorImport);

			// Creating the folder first means GetFiles does not throw on a first run against a new
			// path.
			System.IO.Directory.CreateDirectory(directorImport);
			string maskToUse = string.IsNullOrWhiteSpace(masca) ? "*.xml" : masca.Trim();
			// GetFiles uses file-system wildcards, not the regex used for FTP. With a three-letter
			// extension such as "*.xml", Windows also matches longer extensions that begin with
			// those letters.
			var filesToImport = System.IO.Directory.GetFiles(directorImport, searchPattern: maskToUse);
			_log.Information("Am gasit {count} fisiere cu masca '{masca}' pentru import in directorul '{directorImport}'", filesToImport.Count(), masca, directorImport);

			if (filesToImport.Any())
			{
				// Up to three reads, 300 ms apart, cover files still locked by the program writing
				// them. After three IOExceptions the content stays null and the file is treated as
				// not imported.
				const int maxTries = 3;

				string subdirProcesate = Path.Combine(directorImport, "Importate");
				System.IO.Directory.CreateDirectory(subdirProcesate);

				string subdirNeprocesate = Path.Combine(directorImport, "Neimportate");
				System.IO.Directory.CreateDirectory(subdirNeprocesate);

				foreach (var caleFisierImport in filesToImport)
				{
					string numeFisierComandaCuExt = Path.GetFileName(caleFisierImport);

					bool succes = false;
					string continutFisier = null;

					for (int attempt = 0; attempt < maxTries; attempt++)
					{
						try
						{
							continutFisier = System.IO.File.ReadAllText(caleFisierImport);
							break;
						}
						catch (IOException)
						{
							await Task.Delay(300);
						}
					}

					// Empty or whitespace-only files never reach the procedure and go to
					// Neimportate.
					if (!string.IsNullOrWhiteSpace(continutFisier))
					{
						// The full path is passed; ImportaContinutString reduces it to the file
						// name for @numeFisier, but the logs show the whole path.
						succes = this.ImportaContinutString(continutFisier, proceduraImport, caleFisierImport, idEdi);
					}

					if (succes)
					{
						string importDestFile = Path.Combine(subdirProcesate, numeFisierComandaCuExt);
						// File.Delete does nothing when the target is missing, so an older copy
						// with the same name is replaced and Move does not fail.
						System.IO.File.Delete(importDestFile);
						System.IO.File.Move(caleFisierImport, importDestFile); //muta fisierul
					}
					else
					{
						string neimportDestFile = Path.Combine(subdirNeprocesate, numeFisierComandaCuExt);
						System.IO.File.Delete(neimportDestFile);
						System.IO.File.Move(caleFisierImport, neimportDestFile); //muta fisierul
					}

					continutFisier = null;
				} //foreach
			}
		}

		/// <summary>
		/// Same network-login wrapper as Import_FILE, but the user is split on a literal backslash.
		/// </summary>
		async Task Import_FILE_Lensware_Prep(string director, string masca, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				if (Utile.PathIsNetworkPath(director))
				{
					string username = utilizator;
					string domain = Environment.UserDomainName;

					var parts = utilizator.Split('\\');
					if (parts.Length == 2)
					{
						domain = parts[0];
						username = parts[1];
					}

					_log.Information("Login pe retea in directorul {director} cu '{user}'", director, username);
					await Impersonate.RunAsync(username, domain, parola, () => Import_FILE_Lensware_Async(director, masca, proceduraImport, idEdi));
				}
				else
				{
					await Import_FILE_Lensware_Async(director, masca, proceduraImport, idEdi);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Reads each status CSV from the CSV_Status subfolder. For every line starting with SHIP,
		/// it imports the matching VCA files from VCA_Calc through ImportFILEHelper, then moves the
		/// CSV itself to Importate or Neimportate under the root folder.
		/// </summary>
		async Task Import_FILE_Lensware_Async(string director, string masca, string proceduraImport, int idEdi)
		{
			try
			{

				string directorImport = new Uri(director).LocalPath;
				System.IO.Directory.CreateDirectory(directorImport);
				// Only the root folder is created, so a missing CSV_Status folder makes GetFiles
				// throw into the catch below.
				var filesToImport = System.IO.Directory.GetFiles(directorImport + @"\CSV_Status", searchPattern: "*.csv");
				_log.Information("Gasite {count} fisiere CSV pentru import in directorul {directorImport}\\CSV_Status", filesToImport.Count(), directorImport);

				if (filesToImport.Any())
				{
					const int maxTries = 3;

					string subdirProcesate = Path.Combine(directorImport, "Importate");
					System.IO.Directory.CreateDirectory(subdirProcesate);

					string subdirNeprocesate = Path.Combine(directorImport, "Neimportate");
					System.IO.Directory.CreateDirectory(subdirNeprocesate);

					foreach (var fullPathFisier in filesToImport)
					{
						string numeFisierComandaCuExt = Path.GetFileName(fullPathFisier);

						bool succes = false;
						string continutFisier = "";

						for (int attempt = 0; attempt < maxTries; attempt++)
						{
							try
							{
								continutFisier = System.IO.File.ReadAllText(fullPathFisier);
								break;
							}
							catch (IOException)
							{
								await Task.Delay(500);
							}
						}

						if (continutFisier != "")
						{
							try
							{
								// Lines are split on Environment.NewLine, which is "\r\n" on
								// Windows. Only lines beginning exactly with SHIP are used.
								var lines = continutFisier.Split(Environment.NewLine)
									.Where(line => line.StartsWith("SHIP"))
									.ToList();

								foreach (var line in lines)
								{
									// Empty fields are dropped before indexing, so they shift
									// positions. "SHIP;;A;B;C" gives SHIP, A, B, C, so camps[3] is
									// "C". A line with fewer than four non-empty fields throws,
									// and the CSV goes to Neimportate.
									var camps = line.Split(";", 5, StringSplitOptions.RemoveEmptyEntries);
									var pFisier = camps[3];
									// The mask pads the field with "00" and matches any suffix.
									// For example, field "12345" gives "0012345_*.vca". Each VCA
									// file found is imported and moved inside VCA_Calc.
									await ImportFILEHelper(directorImport + @"\VCA_Calc", "00" + pFisier + "_*.vca", proceduraImport, idEdi);
								}

								// The CSV counts as imported once every SHIP line has been
								// processed, whatever the VCA results were. A CSV with no SHIP
								// lines also counts as imported.
								succes = true;
							}
							catch (Exception ex)
							{
								_log.Error(ex, "{V}", ex.Message);
							}
						}

						if (succes)
						{
							string importDestFile = Path.Combine(subdirProcesate, numeFisierComandaCuExt);
							System.IO.File.Delete(importDestFile);
							System.IO.File.Move(fullPathFisier, importDestFile); //muta fisierul
						}
						else
						{
							string neimportDestFile = Path.Combine(subdirNeprocesate, numeFisierComandaCuExt);
							System.IO.File.Delete(neimportDestFile);
							System.IO.File.Move(fullPathFisier, neimportDestFile); //muta fisierul
						}
					} //foreach
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Same network-login wrapper as Import_FILE, around the local package import.
		/// </summary>
		async Task Import_FILE_PachetDate_Prep_Async(string director, string masca, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				if (Utile.PathIsNetworkPath(director))
				{
					string username = utilizator;
					string domain = Environment.UserDomainName;

					var parts = utilizator.Split('\\');
					if (parts.Length == 2)
					{
						domain = parts[0];
						username = parts[1];
					}

					_log.Information("Login pe retea in directorul {director} cu '{user}'", director, username);
					await Impersonate.RunAsync(username, domain, parola, () => Import_FILE_PachetDate_Async(director, masca, proceduraImport, idEdi));
				}
				else
				{
					await Import_FILE_PachetDate_Async(director, masca, proceduraImport, idEdi);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Same network-login wrapper as Import_FILE, around the PKCS#7 archive import.
		/// </summary>
		async Task Import_FILE_Arhiva_CasaMarcat_Prep(string director, string masca, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				if (Utile.PathIsNetworkPath(director))
				{
					string username = utilizator;
					string domain = Environment.UserDomainName;

					var parts = utilizator.Split('\\');
					if (parts.Length == 2)
					{
						domain = parts[0];
						username = parts[1];
					}

					_log.Information("Login pe retea in directorul {director} cu '{user}'", director, username);
					await Impersonate.RunAsync(username, domain, parola, () => Import_FILE_Arhiva_CasaMarcat_Async(director, masca, proceduraImport, idEdi));
				}
				else
				{
					await Import_FILE_Arhiva_CasaMarcat_Async(director, masca, proceduraImport, idEdi);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Package import over FTP. Every file of every kind configured for the provider is
		/// downloaded into #tmp_continut on one connection, the import procedure runs once on that
		/// same connection, and then all matching files in each folder are moved to Importate or
		/// Neimportate according to that single result.
		/// </summary>
		async Task Import_FTP_PachetDate_Async(string protocol, string director, string utilizator, string parola, string masca, string proceduraImport, int idEdi)
		{
			try
			{
				// The provider's own row is added with ordine 1 and marked required, with an empty
				// mask becoming *.xml. UNION ALL keeps duplicate kinds, and rows are processed in
				// ordine order.
				DataTable tableProviders = Sql.ExecuteQuery(@$"SELECT denumire, cale, masca, ordine, obligatoriu 
                                                            FROM (
                                                                SELECT DISTINCT denumire, cale, masca, ordine, obligatoriu
                                                                        FROM [{societate}].[dbo].[EdiProviders_Fisiere] 
                                                                        WHERE id_edi = {idEdi}
                                                                UNION ALL
                                                                SELECT denumire, cale, IIF(masca = '', '*.xml', masca) AS masca, 1 AS ordine, 1 AS obligatoriu
                                                                    FROM [{societate}].[dbo].[EdiProviders]
                                                                    WHERE id = {idEdi}) a
                                                            ORDER BY ordine");
				string identificator = "";
				int ordine = 0;
				string numeFisierPrincipal = "";

				// #tmp_continut is a session temporary table, so it exists only on this
				// connection. That is why the create, each insert and the procedure call all pass
				// conexiune.
				using (SqlConnection conexiune = new SqlConnection(Sql.ConnectionString))
				{
					conexiune.Open();


					// Dropping the table first gives the session an empty table to start from.
					Sql.ExecuteNonQuery(@"IF OBJECT_ID('tempdb..#tmp_continut') IS NOT NULL DROP TABLE #tmp_continut;
                                       CREATE TABLE #tmp_continut (identificator NVARCHAR(MAX), continut NVARCHAR(MAX), extensie VARCHAR(100), ordine TINYINT, denumire NVARCHAR(500));",
						null, CommandType.Text, conexiune);

					foreach (DataRow row in tableProviders.Rows)
					{
						director = row["cale"].ToString().Trim();
						var uri = director.StartsWith("ftp://") || director.StartsWith("ftps://") ? new Uri(director) : new Uri(protocol + "://" + director);
						// identificator is the mask's file name with the asterisks removed. For
						// example, "comanda*.xml" gives "comanda"; it labels every file of that
						// kind in the temporary table.
						identificator = Path.GetFileNameWithoutExtension(row["masca"].ToString().Trim()).Replace("*", "");
						masca = row["masca"].ToString().Trim();
						ordine = Convert.ToInt16(row["ordine"]);

						// Each listing opens its own FTP connection. A listing error returns an
						// empty array, so that kind contributes no rows.
						var files = await FtpListFilesAsync(uri, utilizator, parola);

						if (masca == "")
						{
							masca = "*.xml";
						}
						// Regex.Escape is applied first and then \* and \? are turned back into
						// wildcards, so other symbols stay literal. For example, "CMD*.TXT"
						// becomes "^CMD.*\.TXT$", matched case-insensitively.
						var regexMask = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(masca)
							.Replace(@"\*", ".*")
							.Replace(@"\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
						var filesToImport = files.Where(file => regexMask.IsMatch(file)).ToArray();

						// The first matching file of the first row, the lowest ordine, names the
						// package for the procedure; with no match it is null.
						if (row == tableProviders.Rows[0])
							numeFisierPrincipal = filesToImport.FirstOrDefault();

						_log.Information("Au fost gasite {length} comenzi pentru import in locatia {uri}", filesToImport.Length, uri);

						if (filesToImport.Any())
						{
							foreach (var numeFisier in filesToImport)
							{
								var fileToDownload = new Uri(uri, numeFisier);
								// FtpDownloadFileAsync returns a MemoryStream even when the
								// download fails, so an empty content row is inserted for that
								// file.
								var stream = await FtpDownloadFileAsync(fileToDownload, utilizator, parola);

								if (stream != null)
								{
									using (StreamReader reader = new StreamReader(stream))
									{
										SqlParameter[] sqlParams = new SqlParameter[]
										{
											new SqlParameter("@identificator",  identificator),
											new SqlParameter("@continutFisier", reader.ReadToEnd()),
											new SqlParameter("@extensie",  masca),
											new SqlParameter("@ordine",  ordine),
											new SqlParameter("@denumire",  numeFisier)
										};

										Sql.ExecuteNonQuery(@"INSERT INTO #tmp_continut (identificator, extensie, continut, ordine, denumire)
                                                    SELECT @identificator, @extensie, @continutFisier, @ordine, @denumire", sqlParams, CommandType.Text, conexiune);
									}

									stream.Dispose();
									stream = null;
								}

							}
						}
					}

					if (tableProviders != null && tableProviders.Rows.Count > 0)
					{
						bool succes = false;
						director = tableProviders.Rows[0]["cale"].ToString().Trim();
						var uri = director.StartsWith("ftp://") || director.StartsWith("ftps://") ? new Uri(director) : new Uri(protocol + "://" + director);
						var fileToMove = new Uri(uri, numeFisierPrincipal);

						// One call imports the whole package. The procedure gets empty content and
						// the main file's name, and reads the files from #tmp_continut.
						succes = this.ImportaContinutStreamPachetDate<string>(proceduraImport, numeFisierPrincipal, idEdi, conexiune);

						// Closing the connection ends the session and drops the temporary table.
						conexiune.Close();

						foreach (DataRow row in tableProviders.Rows)
						{
							uri = row["cale"].ToString().StartsWith("ftp://") || row["cale"].ToString().StartsWith("ftps://") ? new Uri(row["cale"].ToString()) : new Uri(protocol + "://" + row["cale"].ToString());
							masca = row["masca"].ToString().Trim();
							// The folders are listed again here, so the files moved are those
							// matching the masks at this moment.
							var files = await FtpListFilesAsync(uri, utilizator, parola);

							if (masca == "")
							{
								masca = "*.xml";
							}

							var regexMask = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(masca)
								.Replace(@"\*", ".*")
								.Replace(@"\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
							var filesToImport = files.Where(file => regexMask.IsMatch(file)).ToArray();
							if (filesToImport.Any())
							{
								// The trailing slash makes later relative resolution put files
								// inside the subfolder. FtpCreateDirectoryAsync creates it only if
								// it is missing.
								var subdirImportate = new Uri(uri, "Importate/");
								_log.Information("Creare director {subdirImportate}", subdirImportate);
								await FtpCreateDirectoryAsync(subdirImportate, utilizator, parola);
								var subdirNeimportate = new Uri(uri, "Neimportate/");
								_log.Information("Creare director {subdirNeimportate}", subdirNeimportate);
								await FtpCreateDirectoryAsync(subdirNeimportate, utilizator, parola);

								foreach (var file in filesToImport)
								{
									fileToMove = new Uri(uri, file);
									// The single package result decides the destination for every
									// file of every kind.
									var moveTo = new Uri(succes ? subdirImportate : subdirNeimportate, file);
									_log.Information("Mutare fisier in {moveTo}", moveTo);
									await FtpMoveFileAsync(fileToMove, moveTo, utilizator, parola);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Package import from local or network folders. Each kind is read with "*" plus its mask's
		/// extension and stored in #tmp_continut on a dedicated connection. The procedure runs
		/// once, and then files matching the full masks are moved by the one result. A required
		/// kind with no files is only logged; the import still runs.
		/// </summary>
		async Task Import_FILE_PachetDate_Async(string director, string masca, string proceduraImport, int idEdi)
		{
			try
			{
				DataTable tableProviders = Sql.ExecuteQuery(@$"SELECT denumire, cale, masca, ordine, obligatoriu 
                                                            FROM (
                                                                SELECT DISTINCT denumire, cale, masca, ordine, obligatoriu
                                                                        FROM [{societate}].[dbo].[EdiProviders_Fisiere] 
                                                                        WHERE id_edi = {idEdi}
                                                                UNION ALL
                                                                SELECT denumire, cale, IIF(masca = '', '*.xml', masca) AS masca, 1 AS ordine, 1 AS obligatoriu
                                                                    FROM [{societate}].[dbo].[EdiProviders]
                                                                    WHERE id = {idEdi}) a
                                                            ORDER BY ordine");
				string directorImport = "";
				string identificator = "";
				int ordine = 0;

				using (SqlConnection conexiune = new SqlConnection(Sql.ConnectionString))
				{
					conexiune.Open();

					Sql.ExecuteNonQuery(@"IF OBJECT_ID('tempdb..#tmp_continut') IS NOT NULL DROP TABLE #tmp_continut;
                                       CREATE TABLE #tmp_continut (identificator NVARCHAR(MAX), continut NVARCHAR(MAX), extensie VARCHAR(100), ordine TINYINT, denumire NVARCHAR(500));",
						null, CommandType.Text, conexiune);

					foreach (DataRow row in tableProviders.Rows)
					{
						director = row["cale"].ToString();
						// Only the extension of the mask is kept for reading. For example,
						// "comanda*.xml" reads "*.xml", so every xml file in that folder is loaded
						// under this kind; a mask with no extension gives "*".
						masca = "*" + System.IO.Path.GetExtension(row["masca"].ToString().Trim());
						identificator = Path.GetFileNameWithoutExtension(row["masca"].ToString().Trim()).Replace("*", "");
						ordine = Convert.ToInt16(row["ordine"]);

						directorImport = new Uri(director).LocalPath;
						System.IO.Directory.CreateDirectory(directorImport);
						string maskToUse = string.IsNullOrWhiteSpace(masca) ? "*.xml" : masca.Trim();
						var filesToImport = System.IO.Directory.GetFiles(directorImport, searchPattern: maskToUse);
						// Convert.ToBoolean reads the bit column; a missing required kind produces
						// only this log line.
						if (filesToImport.Count() == 0 && Convert.ToBoolean(row["obligatoriu"]))
						{
							_log.Information("Nu a fost gasit niciun fisier, de tip '{identificator}', pentru import in directorul '{directorImport}'. Acestea sunt obligatorii!", identificator, directorImport);
						}
						else
						{
							_log.Information("Gasite {count} fisiere, de tip '{identificator}', cu masca '{masca}' pentru import in directorul '{directorImport}'", filesToImport.Count(), identificator, masca, directorImport);
						}


						if (filesToImport.Any())
						{


							foreach (var fullPathFisier in filesToImport)
							{
								string continutFisier = "";
								string numeFisierComandaCuExt = Path.GetFileName(fullPathFisier);

								for (int attempt = 0; attempt < 3; attempt++)
								{
									try
									{
										continutFisier = System.IO.File.ReadAllText(fullPathFisier);
										break;
									}
									catch (IOException)
									{
										await Task.Delay(300);
									}
								}

								// Empty files and files that stay locked after three tries are not
								// inserted.
								if (continutFisier != "")
								{
									SqlParameter[] sqlParams = new SqlParameter[]
									{
										new SqlParameter("@identificator",  identificator),
										new SqlParameter("@continutFisier", continutFisier),
										new SqlParameter("@extensie",  masca),
										new SqlParameter("@ordine",  ordine),
										new SqlParameter("@denumire",  numeFisierComandaCuExt)
									};

									Sql.ExecuteNonQuery(@"INSERT INTO #tmp_continut (identificator, extensie, continut, ordine, denumire)
                                                    SELECT @identificator, @extensie, @continutFisier, @ordine, @denumire", sqlParams, CommandType.Text, conexiune);
								}
							}
						}
					}

					if (tableProviders != null && tableProviders.Rows.Count > 0)
					{
						bool succes = false;

						// @numeFisier becomes the last segment of the first row's folder. For
						// example, "C:\in\pachet" gives "pachet", and a path ending in a backslash
						// gives "".
						succes = this.ImportaContinutStringPachete(proceduraImport, tableProviders.Rows[0]["cale"].ToString().Trim(), idEdi, conexiune);

						conexiune.Close();

						foreach (DataRow row in tableProviders.Rows)
						{
							director = row["cale"].ToString();
							masca = row["masca"].ToString();

							directorImport = new Uri(director).LocalPath;
							System.IO.Directory.CreateDirectory(directorImport);
							// The move pass uses the full mask. Files read in through the
							// extension-only mask that do not match the full mask stay in the
							// folder.
							string maskToUse = string.IsNullOrWhiteSpace(masca) ? "*.xml" : masca.Trim();
							var filesToImport = System.IO.Directory.GetFiles(directorImport, searchPattern: maskToUse);

							if (filesToImport.Any())
							{
								string subdirProcesate = Path.Combine(directorImport, "Importate");
								System.IO.Directory.CreateDirectory(subdirProcesate);

								string subdirNeprocesate = Path.Combine(directorImport, "Neimportate");
								System.IO.Directory.CreateDirectory(subdirNeprocesate);

								foreach (var file in filesToImport)
								{
									string numeFisier = Path.GetFileName(file);
									if (succes)
									{
										string importDestFile = Path.Combine(subdirProcesate, numeFisier);
										System.IO.File.Delete(importDestFile);
										System.IO.File.Move(file, importDestFile); //muta fisierul
									}
									else
									{
										string neimportDestFile = Path.Combine(subdirNeprocesate, numeFisier);
										System.IO.File.Delete(neimportDestFile);
										System.IO.File.Move(file, neimportDestFile); //muta fisierul
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// masca names the summary file. The first match is decoded from PKCS#7 and must contain
		/// mReg. The first 10 characters of its idM identify the register, which must have a
		/// non-NULL nr_disp in ecr_disp_fisc. Then the summary and every file with the same
		/// extension whose name contains that code are imported and moved one by one.
		/// </summary>
		async Task Import_FILE_Arhiva_CasaMarcat_Async(string director, string masca, string proceduraImport, int idEdi)
		{
			try
			{
				string directorImport = new Uri(director).LocalPath;
				System.IO.Directory.CreateDirectory(directorImport);
				string pattern = masca.Trim();

				// No file matching the mask means nothing is done and nothing is logged.
				var fisierCentralizator = Directory.GetFiles(directorImport, pattern);

				string codNUI = "";

				if (fisierCentralizator.Any())
				{
					var mregXml = await GetXmlFromPkcs7(fisierCentralizator.First());

					if (mregXml.Contains("mReg"))
					{
						DataSet datset = new DataSet();
						System.IO.StringReader xmlSR = new System.IO.StringReader(mregXml);
						// ReadXml infers the tables from the XML; idM is taken from the first row
						// of the first table.
						datset.ReadXml(xmlSR);

						var dt = datset.Tables[0];
						string idAmef = dt.Rows[0]["idM"].ToString();

						// Substring throws when idM is shorter than 10 characters; the catch
						// reports it.
						codNUI = idAmef.Substring(0, 10);

						SqlParameter[] sqlParams = new SqlParameter[]
						{
							new SqlParameter("@nui", codNUI)
						};

						var tbNrDisp = Sql.ExecuteQuery("SELECT nr_disp FROM [" + societate + "].dbo.ecr_disp_fisc WHERE nui = @nui", sqlParams);

						int Ecr_disp_fisc_id = 0;

						// Import continues only when the register code is found with a non-NULL
						// nr_disp; otherwise the method logs and returns, moving no files.
						if (tbNrDisp.Rows.Count > 0 && tbNrDisp.Rows[0]["nr_disp"] != DBNull.Value)
						{
							Ecr_disp_fisc_id = System.Convert.ToInt32(tbNrDisp.Rows[0]["nr_disp"]);
						}
						else
						{
							_log.Information("Casa de marcat cu numărul de înregistrare al AMEF {codNUI} nu există în nomenclator!", codNUI);
							return;
						}
					}
					else
					{
						_log.Information("Pentru a importa vânzarile trebuie să treceți fișierul centralizator în câmpul Mască");
						return;
					}

					const int maxTries = 3;

					var primulFisier = fisierCentralizator.First().ToString();

					// Files are selected by the first file's extension and by containing the code
					// anywhere in their name.
					var filesToImport = Directory.GetFiles(directorImport, $"*{Path.GetExtension(primulFisier)}").Where(f => Path.GetFileName(f).Contains(codNUI));
					var filesToImportAll = fisierCentralizator.Concat(filesToImport);

					_log.Information("Gasite {count} fisiere cu masca '{masca}' pentru import in directorul '{directorImport}'", filesToImportAll.Count(), masca, directorImport);


					string subdirProcesate = Path.Combine(directorImport, "Importate");
					System.IO.Directory.CreateDirectory(subdirProcesate);

					string subdirNeprocesate = Path.Combine(directorImport, "Neimportate");
					System.IO.Directory.CreateDirectory(subdirNeprocesate);

					foreach (var fullPathFisier in filesToImportAll)
					{
						string numeFisierComandaCuExt = Path.GetFileName(fullPathFisier);

						bool succes = false;
						string continutFisier = "";

						for (int attempt = 0; attempt < maxTries; attempt++)
						{
							try
							{
								// GetXmlFromPkcs7 catches its own errors and returns "", so an
								// unreadable file ends up in Neimportate.
								continutFisier = await GetXmlFromPkcs7(fullPathFisier);

								break;
							}
							catch (IOException)
							{
								await Task.Delay(500);
							}
						}

						if (!string.IsNullOrWhiteSpace(continutFisier))
						{
							succes = this.ImportaContinutString(continutFisier, proceduraImport, fullPathFisier, idEdi);
						}

						if (succes)
						{
							string importDestFile = Path.Combine(subdirProcesate, numeFisierComandaCuExt);
							System.IO.File.Delete(importDestFile);
							System.IO.File.Move(fullPathFisier, importDestFile); //muta fisierul
						}
						else
						{
							string neimportDestFile = Path.Combine(subdirNeprocesate, numeFisierComandaCuExt);
							System.IO.File.Delete(neimportDestFile);
							System.IO.File.Move(fullPathFisier, neimportDestFile); //muta fisierul
						}
					} //foreach
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		#region Helper for PKCS

		/// <summary>
		/// Decode parses the PKCS#7 envelope without checking the signature. The content is read as
		/// UTF-8 and anything before the XML declaration is cut off; without a declaration the
		/// whole text is returned. A missing file or any error gives "".
		/// </summary>
		async Task<string> GetXmlFromPkcs7(string fisier)
		{
			try
			{
				if (!File.Exists(fisier))
				{
					return "";
				}

				var signedCms = new SignedCms();
				byte[] pkcs7bytes = await File.ReadAllBytesAsync(fisier);
				signedCms.Decode(pkcs7bytes);

				byte[] content = signedCms.ContentInfo.Content;
				string continut = Encoding.UTF8.GetString(content);

				int startIndex = continut.IndexOf("<?xml");

				if (startIndex < 0)
				{
					startIndex = 0;
				}

				continut = continut.Substring(startIndex, continut.Length - startIndex);

				return continut;
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}

			return "";
		}
		#endregion

		/// <summary>
		/// The MailKit protocol transcript is written to mem so a failure notification can include
		/// the server dialogue. Each processed mail is deleted only when ImportaAtasamentele
		/// returns true.
		/// </summary>
		async Task Import_EMAIL(int idEdi)
		{
			using MemoryStream mem = new MemoryStream();
			try
			{
				DataTable tableEmail;
				try
				{
					tableEmail = Sql.ExecuteQuery(@$"SELECT denumire, email_cont, user_server, parola_server, email_server, port, conexiune_ssl, masca, procedura_import, email_primire
                                                                FROM [{societate}].[dbo].EdiProviders_view
                                                                WHERE id = {idEdi}");

					// An unknown provider id returns without logging.
					if (tableEmail.Rows.Count == 0)
						return;

					DataRow dtRow = tableEmail.Rows[0];
					string denumire = dtRow.Field<string>("denumire").Trim();
					string email_cont = dtRow.Field<string>("email_cont").Trim();
					string email_user = dtRow.Field<string>("user_server").Trim();
					string email_parola = dtRow.Field<string>("parola_server").Trim();
					string email_server = dtRow.Field<string>("email_server").Trim();
					int email_port = dtRow.Field<int>("port");
					bool conexiune_ssl = dtRow.Field<bool>("conexiune_ssl");
					// The mask is lowercased, and attachment names are lowercased too; the regex
					// also ignores case.
					string masca = dtRow.Field<string>("masca").Trim().ToLower();
					string proceduraImport = dtRow.Field<string>("procedura_import").Trim();
					string email_primire = dtRow.Field<string>("email_primire").Trim();

					if (string.IsNullOrWhiteSpace(email_cont) || string.IsNullOrWhiteSpace(email_server))
					{
						_log.Information("Date de conectare lipsa pentru {denumire_edi}", denumire);
						return;
					}

					// leaveOpen keeps mem readable after the logger is disposed when the try block
					// exits, which happens before the catch reads it.
					using var pl = new ProtocolLogger(mem, true);

					masca = string.IsNullOrWhiteSpace(masca) ? "*.xml" : masca.Trim();
					var maskRegexStr = "^" + System.Text.RegularExpressions.Regex.Escape(masca)
						.Replace(@"\*", ".*")
						.Replace(@"\?", ".") + "$";
					var mascaRegex = new System.Text.RegularExpressions.Regex(maskRegexStr,
						System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

					// An empty or unparsable email_primire leaves email_from null, and then mail
					// from any sender is accepted.
					MimeKit.MailboxAddress.TryParse(email_primire, out MailboxAddress? email_from);

					// A server name starting with "pop" selects POP3, for example "pop3.host"; any
					// other name uses IMAP.
					if (email_server.StartsWith("pop"))
					{
						using var client = new Pop3Client(pl)
						{
							SslProtocols = System.Security.Authentication.SslProtocols.None
						};

						_log.Information("Conectare la '{email_server}:{email_port}' prin cont '{email_user}'", email_server, email_port, email_user);
						// With Auto, MailKit uses SSL on the standard SSL ports and STARTTLS when
						// the server offers it.
						await client.ConnectAsync(email_server, email_port, MailKit.Security.SecureSocketOptions.Auto);
						_log.Information("Autentificare la {email_server}:{email_port} cu {email_user}", email_server, email_port, email_user);
						await client.AuthenticateAsync(email_user, email_parola);

						var messageCount = await client.GetMessageCountAsync();
						// POP3 message indexes run from 0 to count-1 and stay stable during the
						// session. Deletions are applied when the session ends with QUIT on
						// DisconnectAsync(true).
						for (int i = 0; i < messageCount; i++)
						{
							var mail = await client.GetMessageAsync(i);

							var delete = await ImportaAtasamentele(mail, email_from, mascaRegex, proceduraImport, idEdi);
							if (delete)
							{
								_log.Error("Stergere mail <{from}>, [{date:dd.MM.yyyy HH:mm:ss}], '{subject}'", String.Join(", ", mail.From), mail.Date, mail.Subject);

								await client.DeleteMessageAsync(i);
							}
						}

						await client.DisconnectAsync(true);
					}
					else
					{
						using var client = new ImapClient(pl)
						{
							SslProtocols = System.Security.Authentication.SslProtocols.None
						};

						_log.Information("Conectare la '{email_server}:{email_port}' prin cont '{email_user}'", email_server, email_port, email_user);
						await client.ConnectAsync(email_server, email_port, MailKit.Security.SecureSocketOptions.Auto);
						_log.Information("Autentificare la '{email_server}:{email_port}' cu '{email_user}'", email_server, email_port, email_user);
						await client.AuthenticateAsync(email_user, email_parola);

						//acceseaza inbox-ul
						await client.Inbox.OpenAsync(MailKit.FolderAccess.ReadWrite);
						// Messages already flagged deleted are excluded, so a mail flagged in an
						// earlier run is not processed again.
						var statusAll = await client.Inbox.SearchAsync(MailKit.Search.SearchOptions.All, MailKit.Search.SearchQuery.NotDeleted);

						foreach (var uid in statusAll.UniqueIds)
						{
							var mail = await client.Inbox.GetMessageAsync(uid);

							var delete = await ImportaAtasamentele(mail, email_from, mascaRegex, proceduraImport, idEdi);
							if (delete)
							{
								_log.Error("{V}", $"Sterg mail-ul <{String.Join(", ", mail.From)}>, [{mail.Date:dd.MM.yyyy HH:mm:ss}], '{mail.Subject}'");

								// The message is only flagged; the NotDeleted search above is what
								// keeps it out of later runs.
								await client.Inbox.AddFlagsAsync(uid, MessageFlags.Deleted, true);
							}
						}

						await client.DisconnectAsync(true);
					}
				}
				catch (MimeKit.ParseException exPrs)
				{
					// A MIME parse error is reported with the token position only, without the
					// protocol transcript.
					_log.Error(exPrs, "{V}", "TokenIndex: " + exPrs.TokenIndex.ToString() + "\n" + exPrs.Message);
					Utile.Notificare(_taskInfo, "Eroare la import edi", "TokenIndex: " + exPrs.TokenIndex.ToString() + "\n" + exPrs.Message, TipLog.Error, societate, "", true);
				}
				catch (Exception ex)
				{
					string message = ex.Message;

					// The transcript is added only when something was logged, which is not the
					// case when connecting failed before any exchange.
					if (mem.Length > 0)
					{
						mem.Position = 0;
						using StreamReader sr = new StreamReader(mem);
						message += Environment.NewLine + sr.ReadToEnd();
					}

					_log.Error(ex, "{V}", ex.Message);
					Utile.Notificare(_taskInfo, "Eroare la import edi", message, TipLog.Error, societate, "", true);
				}
			}
			finally
			{
				mem?.Dispose();
			}
		}

		/// <summary>
		/// Returns true only when at least one attachment matched and every matched attachment
		/// imported; that result decides deletion. Sender filtering compares addresses exactly. A
		/// From list holding a group address makes the cast throw, which ends the mail loop in
		/// Import_EMAIL.
		/// </summary>
		async Task<bool> ImportaAtasamentele(MimeKit.MimeMessage mail, MailboxAddress emailFromSearch, System.Text.RegularExpressions.Regex mascaRegex, string proceduraImport, int idEdi)
		{
			bool delete = false, importat = true;

			if (emailFromSearch == null || mail.From.Cast<MailboxAddress>().Any(adr => adr.Address == emailFromSearch.Address))
			{
				// The log text shows the filter address when one is set, otherwise all senders.
				string email_from = emailFromSearch != null ? emailFromSearch.Address : string.Join(", ", mail.From);
				string mailText = $"<{email_from}>, [{mail.Date:dd.MM.yyyy HH:mm:ss}], '{mail.Subject}'";
				// Candidate file names come from Content-Disposition first, then from the
				// Content-Type name, lowercased. Parts without a name are ignored.
				foreach (var item in mail.BodyParts
					.OfType<MimeEntity>()
					.Select(x => new
					{
						MimeEntity = x,
						FileName = (x.ContentDisposition?.FileName ?? x.ContentType.Name ?? "").ToLower(),
					})
					.Where(x => x.FileName != "" && mascaRegex.IsMatch(x.FileName)))
				{
					_log.Information("Examinare atasament mail {mailText} -> ContentDisposition={ContentDisposition}; ContentType={ContentType}", mailText, item.MimeEntity.ContentDisposition, item.MimeEntity.ContentType);

					using MemoryStream memoryStream = new MemoryStream();
					// An attached message is written out whole as MIME. Other parts have their
					// transfer encoding, such as Base64, decoded into the stream.
					if (item.MimeEntity is MessagePart mimeMessage)
					{
						await mimeMessage.Message.WriteToAsync(memoryStream);
					}
					else
					{
						await ((MimePart)item.MimeEntity).Content.DecodeToAsync(memoryStream);
					}

					_log.Information("Import fisier '{mime.FileName}' din mail {mailText}", item.FileName, mailText);
					if (item.MimeEntity.ContentType.MediaType.Equals("text", StringComparison.OrdinalIgnoreCase))
					{
						// &= lets one failed attachment clear importat while the remaining
						// attachments are still imported.
						importat &= this.ImportaContinutStream<string>(memoryStream, proceduraImport, item.FileName, idEdi);
					}
					else
					{
						importat &= this.ImportaContinutStream<byte[]>(memoryStream, proceduraImport, item.FileName, idEdi);
					}

					delete = true;
				}

				if (!delete)
				{
					_log.Information("Examinare atasament mail {mailText} -> Nu s-au gasit atasamente", mailText);
				}
			}

			// For example, with two matching attachments where one fails, delete is true and
			// importat is false. The method returns false, so the mail stays and both attachments
			// are imported again next run.
			return delete && importat;
		}

		#region Patria Bank
		/// <summary>
		/// Posts a JSON body with masca, the period, and parola sent as perioadaAdaugareDB. The
		/// response is passed as-is to the import procedure, and the import result is not checked.
		/// </summary>
		async Task Import_PatriaBank_Extras(string cale, string utilizator, string parola, string proceduraImport, int idEdi, string masca, short perioada)
		{
			try
			{
				DataTable tbEdiProviders = Sql.ExecuteQuery($"SELECT masca FROM [{societate}].[dbo].EdiProviders WHERE id = {idEdi}");

				// The window runs from perioada days ago up to yesterday. For example, perioada 7
				// gives data1 seven days before today and data2 one day before today.
				var body = new { masca = masca, data1 = DateTime.Now.AddDays(-perioada).ToString("yyyy-MM-dd"), data2 = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), perioadaAdaugareDB = parola };
				string json = System.Text.Json.JsonSerializer.Serialize(body);

				HttpClient http = Program.HttpClientFactory.CreateClient("edi");
				using var requestContent = new StringContent(json, Encoding.UTF8, "application/json");
				using var resp = await http.PostAsync(cale, requestContent);
				resp.EnsureSuccessStatusCode();

				string jsonPayload = await resp.Content.ReadAsStringAsync();

				this.ImportaContinutString(jsonPayload, proceduraImport, cale, idEdi);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}
		#endregion

		#region Aplxpert
		async Task Import_Aplxpert_FacturaClient_Async(string cale, string proceduraImport, int idEdi, short perioada)
		{
			try
			{
				cale = cale.Replace("@data_ini", DateTime.Now.AddDays(-perioada).ToString("yyyy-MM-dd"));
				cale = cale.Replace("@data_fin", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));

				HttpClient http = Program.HttpClientFactory.CreateClient("edi");
				http.DefaultRequestHeaders.Add("SecretKey", "SECRET_KEY_PLACEHOLDER");
				using var resp = await http.GetAsync(cale);
				resp.EnsureSuccessStatusCode();

				string jsonPayload = await resp.Content.ReadAsStringAsync();

				this.ImportaContinutString(jsonPayload, proceduraImport, cale, idEdi);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}
		#endregion

		#region Wolt
		/// <summary>
		/// This handler only refreshes the access token. It runs only when the nomtip0 check finds
		/// the id_app row, and only when a data_start exists and is more than 55 minutes old.
		/// </summary>
		async Task Import_CmdCliLivr_Wolt_Async(string utilizator, string parola, object data_start, object access_token, object refresh_token, string proceduraImport, int idEdi)
		{
			try
			{
				var retInreg = Sql.ExecuteScalar<decimal?>($@"IF EXISTS(SELECT 1 AS id_app FROM XECUTIVE.dbo.nomtip0 WHERE id_app IN (403))
                                                                            SELECT 1 AS id_app
                                                                        ELSE
                                                                            SELECT 0 AS id_app");

				if (!retInreg.HasValue || retInreg == 0)
				{
					return;
				}

				if (data_start != DBNull.Value)
				{
					// For example, a data_start 56 minutes ago triggers a refresh, while one 50
					// minutes ago does not. A NULL data_start skips the refresh entirely.
					if (Convert.ToDateTime(data_start).AddMinutes(55) < DateTime.Now)
					{
						await RefreshToken_Wolt(utilizator, parola, idEdi);
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}
		#endregion

		/// <summary>
		/// GET with Basic authentication. GetStringAsync throws on a non-success status, and the
		/// body goes unchanged to the import procedure.
		/// </summary>
		async Task Import_HTTPS(string cale, string masca, string utilizator, string parola, string proceduraImport, int idEdi)
		{
			try
			{
				var byteArray = System.Text.Encoding.UTF8.GetBytes(utilizator + ":" + parola);
				
				HttpClient http = Program.HttpClientFactory.CreateClient("edi");
				http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
				string fileContent = await http.GetStringAsync(cale);

				this.ImportaContinutString(fileContent, proceduraImport, cale, idEdi);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Runs in this order: read the last catalog version from company settings, fetch the
		/// catalog from that version, import it, read the version setting again, and confirm that
		/// version to the server. If the import fails, nothing is confirmed, so the next run
		/// fetches from the same version.
		/// </summary>
		async Task Import_Metro_API_PRODAT(string format, string cale, string utilizator, string proceduraImport, int idEdi)
		{
			try
			{
				int catalogver = 0;

				format = format.Replace("Metro-API-", "");
				// Requires one row in date_soc_view. A missing or non-numeric METRO_PRODAT_VER
				// setting gives version 0.
				DataTable tableSoc = Sql.ExecuteQuery(@$"SELECT IIF(gln = 0, TRIM(cod_fiscal), [{societate}].dbo.string(gln)) AS recipient, trim(cod_locatie) AS location, 
                                                           ISNULL(TRY_CAST([{societate}].dbo.cit_set('METRO_PRODAT_VER', '0', 0, 1) AS INT), 0) AS catalogver 
                                                           FROM [{societate}].[dbo].date_soc_view");

				DataRow rowSoc = tableSoc.Rows[0];
				catalogver = Convert.ToInt32(rowSoc["catalogver"]);
				string location = rowSoc["location"].ToString().Trim();

				Uri uriLink;
				string SERVER_CREDENTIALS_B64;

				// cale selects the environment: PRODUCTIE or TESTARE use fixed hosts, and any
				// other value is used as the base URL. Each choice also picks the credential text
				// for the Basic header.
				if (cale == "PRODUCTIE")
				{
					uriLink = new Uri($"https://api.metronom.dev/epos-trader-catalog/catalog/country/ro/apiKey/{utilizator}/clientId/{location}/");
					SERVER_CREDENTIALS_B64 = "METRO_PROD_CREDENTIALS";
				}
				else if (cale == "TESTARE")
				{
					uriLink = new Uri($"https://api.sbx.metronom.dev/epos-trader-catalog/catalog/country/ro/apiKey/{utilizator}/clientId/{location}/");
					SERVER_CREDENTIALS_B64 = "METRO_TEST_CREDENTIALS";
				}
				else
				{
					uriLink = new Uri($"{cale}/catalog/country/ro/apiKey/{utilizator}/clientId/{location}/");

					if (cale.Contains("sandbox-wormhole"))
						SERVER_CREDENTIALS_B64 = "METRO_SANDBOX_CREDENTIALS";
					else
						SERVER_CREDENTIALS_B64 = "METRO_CUSTOM_CREDENTIALS";
				}

				HttpClient http = Program.HttpClientFactory.CreateClient("edi");
				var byteArray = System.Text.Encoding.UTF8.GetBytes("CLIENT_ID:" + SERVER_CREDENTIALS_B64);
				http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
				// uriLink ends with '/', so the version path is appended directly. For example,
				// version 0 requests .../catalogVersion/0.
				using var response = await http.GetAsync($"{uriLink}catalogVersion/{catalogver}");
				string fileContent = await response.Content.ReadAsStringAsync();
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception(fileContent);
				}

				if (ImportaContinutString(fileContent, proceduraImport, cale, idEdi))
				{
					// The setting is read again after the import. A value of 0 throws, so no
					// confirmation is sent.
					int newVer = Utile.GetSocAllUsrSet(societate, "METRO_PRODAT_VER", 0);
					if (newVer == 0)
					{
						throw new Exception("Versiunea noua de catalog nu este valida!");
					}

					using var response2 = await http.PostAsync($"{uriLink}catalogVersion/{newVer}/confirm", null);
					response2.EnsureSuccessStatusCode();

					string resp = await response2.Content.ReadAsStringAsync();
					// Only a JSON object body is checked, and an error flag is logged, not thrown.
					if (resp.StartsWith("{") && resp.EndsWith("}"))
					{
						JsonElement error = JsonDocument.Parse(resp).RootElement;
						if (error.GetProperty("error").GetBoolean())
						{
							_log.Error("{V}", error.GetProperty("errorMessage").GetString());
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Lists invoice documents from data_start up to today, with at most 30 days back, and
		/// imports only the ids not already in metro_documente. data_start moves to today only when
		/// every fetched document imported.
		/// </summary>
		async Task Import_Metro_API_INVOIC(string format, string cale, string utilizator, string proceduraImport, int idEdi, string gln_part)
		{
			try
			{
				format = format.Replace("Metro-API-", "");
				DataTable dtSoc = Sql.ExecuteQuery(@$"SELECT IIF(gln = 0, TRIM(cod_fiscal), [{societate}].dbo.string(gln)) AS recipient, trim(cod_locatie) AS location 
                                                        FROM [{societate}].[dbo].date_soc_view");
				DataRow dtRowSoc = dtSoc.Rows[0];
				string location = dtRowSoc["location"].ToString().Trim();

				// An unknown provider id returns without logging.
				DataTable tableProvider = Sql.ExecuteQuery(@$"SELECT data_start FROM [{societate}].[dbo].EdiProviders WHERE id = {idEdi}");
				if (tableProvider.Rows.Count == 0)
					return;

				DataRow dr = tableProvider.Rows[0];

				Uri baseUri;
				string SERVER_CREDENTIALS_B64;

				if (cale == "PRODUCTIE")
				{
					baseUri = new Uri("https://api.metronom.dev/epos-trader-invoice/invoices/country/RO/clientId/" + location + "/apiKey/" + utilizator);
					SERVER_CREDENTIALS_B64 = "METRO_PROD_CREDENTIALS";
				}
				else if (cale == "TESTARE")
				{
					baseUri = new Uri("https://api.sbx.metronom.dev/epos-trader-invoice/invoices/country/RO/clientId/" + location + "/apiKey/" + utilizator);
					SERVER_CREDENTIALS_B64 = "METRO_TEST_CREDENTIALS";
				}
				else
				{
					baseUri = new Uri($"{cale}/invoices/country/RO/clientId/{location}/apiKey/{utilizator}");

					if (cale.Contains("sandbox-wormhole"))
						SERVER_CREDENTIALS_B64 = "METRO_SANDBOX_CREDENTIALS";
					else
						SERVER_CREDENTIALS_B64 = "METRO_CUSTOM_CREDENTIALS";
				}

				HttpClient http = Program.HttpClientFactory.CreateClient("edi");
				var byteArray = System.Text.Encoding.UTF8.GetBytes("CLIENT_ID:" + SERVER_CREDENTIALS_B64);
				http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));

				DateTime startDate;
				if (dr["data_start"] != DBNull.Value)
				{
					startDate = (DateTime)dr["data_start"];
				}
				else
				{
					startDate = DateTime.Now.AddDays(-30);
				}

				// The cast truncates TotalDays, and negative values become 0. For example,
				// data_start 10 days ago starts 10 days back, 45 days ago is capped at 30, NULL
				// means 30, and a future date starts today.
				int days = (int)(DateTime.Now - startDate).TotalDays;
				if (days < 0)
					days = 0;

				string start = DateTime.Now.AddDays(-Math.Min(30, days)).ToString("yyyy-MM-dd");
				string endDate = DateTime.Now.ToString("yyyy-MM-dd");

				JsonElement root;
				// A query-only relative reference keeps the base path and adds the query. The bool
				// is written as "True".
				using (HttpResponseMessage response = await http.GetAsync(new Uri(baseUri, $"?startDate={start}&endDate={endDate}&includeDownloaded={true}")))
				{
					string resp = await response.Content.ReadAsStringAsync();

					if (response.StatusCode != HttpStatusCode.OK)
					{
						// 204 means nothing to fetch; the method returns without moving
						// data_start.
						if (response.StatusCode == HttpStatusCode.NoContent)
						{
							_log.Information("INVOIC: fara continut");

							return;
						}

						throw new Exception("INVOIC: " + resp);
					}

					root = JsonDocument.Parse(resp).RootElement;
					if (root.TryGetProperty("error", out JsonElement error) && error.GetBoolean())
					{
						throw new Exception(root.GetProperty("errorMessage").GetString());
					}

					if (root.GetProperty("count").GetInt32() == 0)
					{
						_log.Information("Nu au fost gasite documente de importat");
						return;
					}
				}

				// Already-imported ids are loaded once and compared as exact strings against each
				// listed documentId.
				DataTable tabDoc = Sql.ExecuteQuery("SELECT documentId FROM [" + societate + "].[dbo].metro_documente WHERE documentType = 'INVOIC'");
				bool toateImportate = true;

				foreach (var docElem in root.GetProperty("documents").EnumerateArray())
				{
					var documentId = docElem.GetProperty("documentId").GetString().Trim();

					if (tabDoc != null && !tabDoc.AsEnumerable().Any(row => row["documentId"].ToString() == documentId))
					{
						using (HttpResponseMessage response = await http.GetAsync(baseUri.ToString() + "/documentId/" + documentId))
						{
							string resp = await response.Content.ReadAsStringAsync();

							if (response.StatusCode != HttpStatusCode.OK)
							{
								// A non-200 response for one document throws, which stops the rest
								// and leaves data_start unchanged.
								throw new Exception("INVOIC: " + resp);
							}

							//check error
							if (resp.StartsWith("{") && resp.EndsWith("}"))
							{
								JsonElement error = JsonDocument.Parse(resp).RootElement;
								if (error.GetProperty("error").GetBoolean())
								{
									_log.Error("{V}", error.GetProperty("errorMessage").GetString());
								}
							}

							// The documentId is passed as cale, so @numeFisier is the id itself
							// unless it contains a path separator.
							toateImportate &= ImportaContinutString(resp, proceduraImport, documentId, idEdi);
						}
					}
				}

				if (toateImportate)
					Sql.ExecuteNonQuery($"UPDATE [{societate}].[dbo].EdiProviders SET data_start = '{endDate}' WHERE id = {idEdi}");
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		void Import_SQL_(string cale, string masca, string proceduraImport, int idEdi)
		{
			this.ImportaContinutStream<string>(new MemoryStream(), proceduraImport, "mssql", idEdi);
		}

		/// <summary>
		/// Returns true when the stored procedure finishes without throwing, and false after
		/// logging and notifying otherwise. Callers use the result to decide between Importate and
		/// Neimportate.
		/// </summary>
		bool ImportaContinutString(string fileContent, string proceduraImport, string cale, int idEdi)
		{
			try
			{
				SqlParameter[] sqlParams = new SqlParameter[]
				{
					new SqlParameter("@numeFisier", Path.GetFileName(cale)),
					new SqlParameter("@continutFisier", fileContent),
					new SqlParameter("@id_EdiProvider", idEdi),
				};

				_log.Information("Start import fisier '{cale}'", cale);
				// The procedure name is appended to [societate].[dbo]. exactly as configured.
				Sql.ExecuteNonQuery($"[{societate}].[dbo]." + proceduraImport, sqlParams, CommandType.StoredProcedure);
				_log.Information("Import fisier '{cale}' finalizat cu succes", cale);
				return true;
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Eroare import fişier '{cale}' in societatea {societate}\n{ex.Message}", cale, societate, ex.Message);
				Utile.Notificare(_taskInfo, "Eroare import fisier", $"Eroare importul fişierului '{cale}' in societatea {societate}{Environment.NewLine}{ex.Message}", TipLog.Error, societate, "", true);
			}

			return false;
		}

		/// <summary>
		/// Sends empty content on the caller's connection, so the procedure can read #tmp_continut
		/// from that session.
		/// </summary>
		bool ImportaContinutStringPachete(string proceduraImport, string cale, int idEdi, SqlConnection conexiune)
		{
			try
			{
				SqlParameter[] sqlParams = new SqlParameter[]
				{
					new SqlParameter("@numeFisier", Path.GetFileName(cale)),
					new SqlParameter("@continutFisier", ""),
					new SqlParameter("@id_EdiProvider", idEdi),
				};

				_log.Information("Start import fisier <{cale}>", cale);
				Sql.ExecuteNonQuery($"[{societate}].[dbo]." + proceduraImport, sqlParams, CommandType.StoredProcedure, conexiune);
				_log.Information("Import fisier <{cale}> finalizat cu succes", cale);
				return true;
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Eroare import fişier <{cale}> in societatea {societate}\n{ex.Message}", cale, societate, ex.Message);
				Utile.Notificare(_taskInfo, "Eroare import fisier", $"Eroare importul fişierului <{cale}> in societatea {societate}{Environment.NewLine}{ex.Message}", TipLog.Error, societate, "", true);
			}

			return false;
		}

		/// <summary>
		/// T only picks the branch. For string, the stream is read as text, with the encoding taken
		/// from a byte order mark or UTF-8 otherwise, and sent as NVARCHAR(MAX). Any other T sends
		/// the stream itself as VARBINARY(MAX). The position is reset before and after so the
		/// caller can reuse the stream.
		/// </summary>
		bool ImportaContinutStream<T>(Stream fileContentStream, string proceduraImport, string cale, int idEdi)
		{
			try
			{
				_log.Information("Import fisierul '{cale}'", cale);
				fileContentStream.Position = 0;

				if (typeof(T) == typeof(string))
				{
					// leaveOpen keeps the caller's stream usable after the reader; the finally
					// block below rewinds it.
					StreamReader stream = new StreamReader(fileContentStream, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
					SqlParameter[] sqlParams = new SqlParameter[]
					{
						new SqlParameter("@numeFisier", Path.GetFileName(cale)),
						new SqlParameter("@continutFisier",  stream.ReadToEnd()) { SqlDbType = SqlDbType.NVarChar, Size = -1 },
						new SqlParameter("@id_EdiProvider", idEdi),
					};

					Sql.ExecuteNonQuery($"[{societate}].[dbo]." + proceduraImport, sqlParams, CommandType.StoredProcedure);
				}
				else
				{
					SqlParameter[] sqlParams = new SqlParameter[]
					{
						new SqlParameter("@numeFisier", Path.GetFileName(cale)),
						new SqlParameter("@continutFisier",  fileContentStream) { SqlDbType = SqlDbType.VarBinary, Size = -1 },
						new SqlParameter("@id_EdiProvider", idEdi),
					};

					Sql.ExecuteNonQuery($"[{societate}].[dbo]." + proceduraImport, sqlParams, CommandType.StoredProcedure);
				}

				_log.Information("Am importat cu succes fisierul '{cale}'", cale);
				return true;
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Eroare la importul fişierului '{cale}' in societatea {societate}\n{ex.Message}", cale, societate, ex.Message);
				Utile.Notificare(_taskInfo, "Eroare import fisier", $"Eroare la importul fişierului '{cale}' in societatea {societate}{Environment.NewLine}{ex.Message}", TipLog.Error, societate, "", true);
			}
			finally
			{
				fileContentStream.Position = 0;
			}

			return false;
		}

		/// <summary>
		/// Used by the FTP package import. It sends empty content and the main file name on the
		/// given connection, so the procedure reads the package from #tmp_continut.
		/// </summary>
		bool ImportaContinutStreamPachetDate<T>(string proceduraImport, string cale, int idEdi, SqlConnection conexiune)
		{
			try
			{
				_log.Information("Import fisier {cale}", cale);
				if (typeof(T) == typeof(string))
				{
					SqlParameter[] sqlParams = new SqlParameter[]
					{
						new SqlParameter("@numeFisier", Path.GetFileName(cale)),
						new SqlParameter("@continutFisier", ""),
						new SqlParameter("@id_EdiProvider", idEdi),
					};

					Sql.ExecuteNonQuery($"[{societate}].[dbo]." + proceduraImport, sqlParams, CommandType.StoredProcedure, conexiune);
				}
				else
				{
					SqlParameter[] sqlParams = new SqlParameter[]
					{
						new SqlParameter("@numeFisier", Path.GetFileName(cale)),
						new SqlParameter("@continutFisier", ""),
						new SqlParameter("@id_EdiProvider", idEdi),
					};

					Sql.ExecuteNonQuery($"[{societate}].[dbo]." + proceduraImport, sqlParams, CommandType.StoredProcedure, conexiune);
				}
				_log.Information("Import fisier {cale} finalizat cu succes", cale);
				return true;
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Eroare import fişier {cale} in societatea {societate}\n{ex.Message}", cale, societate, ex.Message);
				Utile.Notificare(_taskInfo, "Eroare import fisier", $"Eroare importul fişierului {cale} in societatea {societate}{Environment.NewLine}{ex.Message}", TipLog.Error, societate, "", true);
			}

			return false;
		}

		#region Ftp Async
		/// <summary>
		/// Each call opens its own connection. It returns the names of every entry in the folder,
		/// subfolders included, so a mask such as "*" also matches Importate and Neimportate. Any
		/// error gives an empty array.
		/// </summary>
		async Task<string[]> FtpListFilesAsync(Uri uri, string utilizator, string parola)
		{
			string[] fileList = Array.Empty<string>();

			try
			{
				using var ftp = new FluentFTP.AsyncFtpClient(uri.Host, utilizator, parola, uri.Port);
				ftp.Config.EncryptionMode = uri.Scheme == Uri.UriSchemeFtps ? FluentFTP.FtpEncryptionMode.Explicit : FluentFTP.FtpEncryptionMode.Auto;
				ftp.Config.ValidateAnyCertificate = false;
				ftp.Config.SslProtocols = System.Security.Authentication.SslProtocols.None;
				ftp.Logger = new FluentFTP.Logging.FtpLogAdapter(new SerilogLoggerFactory(_log).CreateLogger("FTP"));
				await ftp.AutoConnect();
				var list = await ftp.GetListing(uri.LocalPath);
				fileList = list.Select(x => x.Name).ToArray();
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}

			return fileList;
		}

		/// <summary>
		/// Returns the stream rewound to the start on success. On failure it returns the stream as
		/// it stands, possibly empty, and never null. The caller disposes it.
		/// </summary>
		async Task<Stream> FtpDownloadFileAsync(Uri uri, string utilizator, string parola)
		{
			MemoryStream result = new MemoryStream();

			try
			{
				using var ftp = new FluentFTP.AsyncFtpClient(uri.Host, utilizator, parola, uri.Port);
				ftp.Config.EncryptionMode = uri.Scheme == Uri.UriSchemeFtps ? FluentFTP.FtpEncryptionMode.Explicit : FluentFTP.FtpEncryptionMode.Auto;
				ftp.Config.ValidateAnyCertificate = false;
				ftp.Config.SslProtocols = System.Security.Authentication.SslProtocols.None;
				ftp.Logger = new FluentFTP.Logging.FtpLogAdapter(new SerilogLoggerFactory(_log).CreateLogger("FTP"));
				await ftp.AutoConnect();

				await ftp.DownloadStream(result, uri.LocalPath);
				result.Position = 0;
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}

			return result;
		}

		/// <summary>
		/// Creates the remote folder only when it does not exist; errors are reported and otherwise
		/// ignored.
		/// </summary>
		async Task FtpCreateDirectoryAsync(Uri uri, string utilizator, string parola)
		{
			try
			{
				using var ftp = new FluentFTP.AsyncFtpClient(uri.Host, utilizator, parola, uri.Port);
				ftp.Config.EncryptionMode = uri.Scheme == Uri.UriSchemeFtps ? FluentFTP.FtpEncryptionMode.Explicit : FluentFTP.FtpEncryptionMode.Auto;
				ftp.Config.ValidateAnyCertificate = false;
				ftp.Config.SslProtocols = System.Security.Authentication.SslProtocols.None;
				ftp.Logger = new FluentFTP.Logging.FtpLogAdapter(new SerilogLoggerFactory(_log).CreateLogger("FTP"));
				await ftp.AutoConnect();

				var isDirExist = await ftp.DirectoryExists(uri.LocalPath);
				if (!isDirExist)
				{
					await ftp.CreateDirectory(uri.LocalPath);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}

		/// <summary>
		/// Both paths must be on the source's host and port. A file already at the destination is
		/// overwritten.
		/// </summary>
		async Task FtpMoveFileAsync(Uri uriSrc, Uri uriDest, string utilizator, string parola)
		{
			try
			{
				using var ftp = new FluentFTP.AsyncFtpClient(uriSrc.Host, utilizator, parola, uriSrc.Port);
				ftp.Config.EncryptionMode = uriSrc.Scheme == Uri.UriSchemeFtps ? FluentFTP.FtpEncryptionMode.Explicit : FluentFTP.FtpEncryptionMode.Auto;
				ftp.Config.ValidateAnyCertificate = false;
				ftp.Config.SslProtocols = System.Security.Authentication.SslProtocols.None;
				ftp.Logger = new FluentFTP.Logging.FtpLogAdapter(new SerilogLoggerFactory(_log).CreateLogger("FTP"));
				await ftp.AutoConnect();

				await ftp.MoveFile(uriSrc.LocalPath, uriDest.LocalPath, FluentFTP.FtpRemoteExists.Overwrite);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
				Utile.Notificare(_taskInfo, "Eroare la import edi", ex.Message, TipLog.Error, societate, "", true);
			}
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Reads the stored refresh token, exchanges it at the token endpoint with Basic client
		/// credentials, and stores both new tokens. data_start is reset to the database's current
		/// time, which restarts the 55-minute check. Errors are only logged, not notified.
		/// </summary>
		async Task RefreshToken_Wolt(string utilizator, string parola, decimal idEdi)
		{
			try
			{
				var url = "https://integrations-authentication-service.wolt.com/oauth2/token";

				var base64Authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(utilizator + ":" + parola));

				SqlParameter[] sqlParams = new SqlParameter[]
				{
					new SqlParameter("@id", idEdi),
				};
				string refreshToken = Sql.ExecuteScalar<string>($"SELECT refresh_token FROM [{societate}].[dbo].EdiProviders WITH (NOLOCK) WHERE id = @id", sqlParams, CommandType.Text);

				// Without a stored refresh token, nothing is requested.
				if (refreshToken == null || refreshToken == "")
				{
					return;
				}

				using HttpClient client = new HttpClient();
				var content = new FormUrlEncodedContent(new[]
				{
					new KeyValuePair<string,string>("Content-Type", "application/x-www-form-urlencoded"),
					new KeyValuePair<string,string>("grant_type", "refresh_token"),
					new KeyValuePair<string,string>("refresh_token", refreshToken)
				});
				client.DefaultRequestHeaders.Add("Authorization", $"Basic {base64Authorization}");
				var response = await client.PostAsync(url, content);
				response.EnsureSuccessStatusCode();
				string responseContent = await response.Content.ReadAsStringAsync();

				// The body is parsed only when it mentions access_token. Both properties must be
				// present, or GetProperty throws into the catch.
				if (responseContent.Contains("access_token"))
				{
					JsonDocument apiResponse = JsonDocument.Parse(responseContent);
					string access_token = apiResponse.RootElement.GetProperty("access_token").ToString();
					string refresh_token = apiResponse.RootElement.GetProperty("refresh_token").ToString();

					sqlParams = new SqlParameter[]
					{
						new SqlParameter("@id", idEdi),
						new SqlParameter("@access_token", access_token),
						new SqlParameter("@refresh_token", refresh_token),
					};
					Sql.ExecuteNonQuery($"UPDATE [{societate}].[dbo].EdiProviders SET access_token = @access_token, refresh_token = @refresh_token, data_start = GETDATE() WHERE id = @id", sqlParams, CommandType.Text);
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex, "{V}", ex.Message);
			}
		}

		/// <summary>
		/// The key is Base64 DER SubjectPublicKeyInfo. The password is encoded as ASCII, so
		/// non-ASCII characters become '?', then encrypted with PKCS#1 v1.5 padding and returned as
		/// Base64. For example, a 2048-bit key accepts at most 245 bytes of password.
		/// </summary>
		internal static string CriptareRsa(string publicKey, string password)
		{
			byte[] keyBytes = Convert.FromBase64String(publicKey);
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				rsa.ImportSubjectPublicKeyInfo(keyBytes, out _);
				byte[] passwordBytes = Encoding.ASCII.GetBytes(password);
				byte[] encrypted = rsa.Encrypt(passwordBytes, RSAEncryptionPadding.Pkcs1);
				return Convert.ToBase64String(encrypted);
			}
		}
		#endregion

		#region facturi e-mesaje SPV
		private void Import_eFactura_MesajeSPV(string proceduraImport, int id_edi)
		{
			try
			{
				_log.Information("Start import facturi mesaje SPV in societatea {societate}", societate);

				SqlParameter[] sqlParams = new SqlParameter[]
				{
					new SqlParameter("@id_provider",  id_edi)
				};
				Sql.ExecuteNonQuery($"[{societate}].[dbo]." + proceduraImport, sqlParams, CommandType.StoredProcedure);

				_log.Information("Import facturi mesaje SPV in societatea {societate} finalizat cu succes", societate);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Eroare import mesaje SPV in societatea {societate}: {message}", societate, ex.Message);
			}
		}
		#endregion

		/// <summary>
		/// Empty until Run assigns it. Every query and procedure name in the class is built from
		/// it.
		/// </summary>
		string societate = "";
	}
}
