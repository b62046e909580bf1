/*
 * Runs a TCP server for scanning terminals. Run takes the task's first company and the pl_gest and
 * id_gest values stored in the task's bag JSON, keeps them in fields and then starts
 * StartServerAsync. Each accepted terminal gets its own HandleClientAsync loop. Every received
 * scan loses its framing characters, is priced by GetProdus and is answered with a display command
 * holding the product name and price. The server keeps one connection per remote IP address,
 * closing the older connection when the same terminal reconnects.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelreRex
{
    class TaskScanareCodBare : TaskMain
    {
        /// <summary>
        /// Together with the next three fields, this is written once in Run before the server
        /// starts and only read afterwards by StartServerAsync, HandleClientAsync and GetProdus.
        /// </summary>
        int _port;
        short _pl_gest;
        decimal _id_gest;
        string _societate;

        /// <summary>
        /// Not async: every failed check returns a completed task, so the task ends without opening
        /// a port. Only a full setup returns the server loop's task.
        /// </summary>
        protected override Task Run()
        {
            if (_token.IsCancellationRequested)
                return Task.CompletedTask;

            using SqlConnection taskConnection = new(Sql.ConnectionString);
            // This connection serves only the bag query below and is disposed when Run returns;
            // GetProdus does not use it.
            taskConnection.Open();

            #region Obtinem prima societate, daca se actualizeaza, atunci nu inregistram nimic
            DataTable dtSocietati = _taskInfo.GetSocietatiTask();
            if (dtSocietati.Rows.Count == 0)
            {
                _log.Information("Societatea task-ului nu exista.");
                return Task.CompletedTask;
            }

            // Only the first company row is used, and a company reported as updating stops the
            // task here.
            string den_societate = dtSocietati.Rows[0].Field<string>("denumire").Trim();
            if (Utile.IsUpdatingOrNotUpdated(den_societate, _log))
            {
                return Task.CompletedTask;
            }
            #endregion

            #region Obtinem punctul de livrare si gestiunea
            SqlParameter[] parameters = [new("@id", _taskInfo.Id)];
            // Reads pl_gest and id_gest from the task's bag JSON. An empty bag becomes '{}' so
            // OPENJSON still gets valid JSON, and a missing row or a NULL in either column is
            // caught by the next check.
            DataTable dtPlGes = Sql.ExecuteQuery($@"SELECT j.pl_gest, j.id_gest
                                                                FROM [xecutive].[dbo].[tasks] t
                                                                CROSS APPLY OPENJSON(IIF(t.bag = '', '{{}}', t.bag)) WITH (pl_gest SMALLINT, id_gest NUMERIC(18,0)) j
                                                                WHERE t.id = @id", parameters, CommandType.Text, taskConnection);
            if (dtPlGes.Rows.Count == 0 || dtPlGes.Rows[0]["pl_gest"] == DBNull.Value || dtPlGes.Rows[0]["id_gest"] == DBNull.Value)
            {
                _log.Information("Task-ul {_taskProp.Name} nu are stabilita gestiunea pt. citirea preturilor", _taskInfo.Name);
                return Task.CompletedTask;
            }

            _port = _taskInfo.NrSalvari; //facem legatura intre numarul de salvari si port task
            // These unboxing casts rely on the WITH types: SMALLINT arrives as short and
            // NUMERIC(18,0) as decimal. Any other type would throw InvalidCastException.
            _pl_gest = (short)dtPlGes.Rows[0]["pl_gest"];
            _id_gest = (decimal)dtPlGes.Rows[0]["id_gest"];

            _societate = den_societate;
            #endregion

            return StartServerAsync();
        }

        async Task StartServerAsync()
        {
            List<TcpClient>? clienti = null;
            TcpListener? server = null;
            try
            {
                // Listens on every local interface at the port configured for the task.
                server = new TcpListener(IPAddress.Any, _port);
                server.Start();

                clienti = [];
                _log.Information("{port}", $"S-a deschis portul {server.LocalEndpoint}");
                while (true)
                {
                    if (_token.IsCancellationRequested)
                    {
                        _log.Information("Se inchide portul {server.LocalEndpoint} (IsCancellationRequested)", server.LocalEndpoint);
                        server.Stop();
                        return;
                    }

                    // The cancellation check above only runs between connections.
                    TcpClient tcpClient = await server.AcceptTcpClientAsync(_token);

                    var clientRemoteAdress = (tcpClient.Client.RemoteEndPoint as IPEndPoint).Address;

                    // Drops tracked clients whose address can no longer be read, such as disposed
                    // sockets, before searching the list.
                    clienti.RemoveAll(c => AdresaClient(c) == null);
                    // Each remote IP keeps one entry: a new connection from a known address closes
                    // the older client and takes its slot.
                    var clientIndex = clienti.FindIndex(c => clientRemoteAdress.Equals(AdresaClient(c)));
                    if (clientIndex == -1)
                    {
                        clienti.Add(tcpClient);
                    }
                    else
                    {
                        _log.Information("{client} se deconecteaza", clienti[clientIndex].Client.RemoteEndPoint);
                        clienti[clientIndex].Close();
                        clienti[clientIndex].Dispose();
                        clienti[clientIndex] = tcpClient;
                    }

                    _log.Information("{client} s-a conectat", tcpClient.Client.RemoteEndPoint);

                    // Not awaited, so several terminals are served at once while this loop returns
                    // to accepting. HandleClientAsync catches its own errors.
                    _ = HandleClientAsync(tcpClient);
                }
            }
            catch (ObjectDisposedException) { return; }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
            finally
            {
                // A stop while waiting for a terminal ends the accept with an exception: the port is closed here too.
                server?.Stop();
                // Closes every terminal still tracked when the server stops, ignoring clients
                // already disposed.
                if (clienti != null)
                {
                    foreach (var client in clienti)
                    {
                        try
                        {
                            client.Close();
                            client.Dispose();
                        }
                        catch (ObjectDisposedException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing for closed or disposed sockets, so the list searches in
        /// StartServerAsync never fail on stale clients.
        /// </summary>
        private static IPAddress? AdresaClient(TcpClient c)
        {
            try
            {
                return (c.Client?.RemoteEndPoint as IPEndPoint)?.Address;
            }
            catch (ObjectDisposedException) { return null; }
            catch (SocketException) { return null; }
        }

        async Task HandleClientAsync(TcpClient client)
        {
            string cod = "";
            // One receive is taken as one whole scan of at most 256 bytes; nothing joins data
            // across receives.
            byte[] bufferCitire = new byte[256];
            StringBuilder dateScriere = new();
            ArraySegment<byte> bufferSegment = new(bufferCitire);

            IPEndPoint remoteIpEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
            // Captured before the loop so the disconnect log still has the address after the
            // socket is closed.
            string ipSiPort = remoteIpEndPoint.Address?.ToString() + ":" + remoteIpEndPoint.Port.ToString();
            try
            {
                while (!_token.IsCancellationRequested)
                {
                    if (_token.IsCancellationRequested)
                        break;

                    _log.Information("{client} astepteapta scanare", client.Client.RemoteEndPoint);
                    // A count of 0 means the terminal closed the connection and ends the loop.
                    int count = await client.Client.ReceiveAsync(bufferSegment, SocketFlags.None);
                    if (count > 0)
                    {
                        cod = Encoding.ASCII.GetString(bufferCitire, 0, count);

                        if (!string.IsNullOrWhiteSpace(cod))
                        {
                            _log.Information("{client} a scanat {codScanat}", client.Client.RemoteEndPoint, cod);

                            // Strips the framing: "FF12345X" (length 8) becomes Substring(2, 5) =
                            // "12345", and "X12345Y" (length 7) becomes Substring(1, 5) = "12345".
                            cod = cod.StartsWith("FF") ? cod.Substring(2, cod.Length - 3) : cod.Substring(1, cod.Length - 2);

                            // An unknown code or a failed lookup still answers the terminal with
                            // price 0 and "Produs negasit".
                            var (pret, denumire) = GetProdus(cod);

                            _log.Information("{client} -> {denumire} [{pret:F2}]", client.Client.RemoteEndPoint, denumire, pret);

                            #region Impartim denumirea in 3 blocuri de cate 21 caractere
                            int chunkSize = 21;
                            // The chunk count is max(length / 21, 3) truncated. A 50-character
                            // name gives 3 chunks (0–20, 21–41, 42–49), a 70-character name gives
                            // 3 and drops everything after 63, and a 100-character name gives 4.
                            IEnumerable<string> denumiri = Enumerable.Range(0, (int)Math.Max((double)denumire.Length / chunkSize, 3))
                                                        .Select(i => new string([.. denumire.Skip(i * chunkSize).Take(chunkSize)]).Trim());
                            // Empty chunks from short names are dropped, and at most three lines
                            // are kept, joined by carriage returns.
                            denumire = string.Join("\r", denumiri.Where(s => s != "").Take(3));
                            #endregion

                            #region Scriem in display
                            // The builder is reused for every scan of this terminal, so it is
                            // cleared first.
                            dateScriere.Clear();
                            dateScriere.Append("\x1B" + "B0");  //val. 0 - aliniere stanga
                            dateScriere.Append("\x1B" + "$" + denumire);
                            dateScriere.Append("\x1B" + "B1");  //val. 1 - aliniere centru
                            dateScriere.Append("\x1B" + ".8");  //val. 8 - font
                            dateScriere.Append($"{pret.ToString("F2")} LEI");
                            dateScriere.Append((char)3); //delimitare mesaj

                            // The command is sent as ASCII in a single SendAsync call.
                            byte[] dateBytes = Encoding.ASCII.GetBytes(dateScriere.ToString());
                            await client.Client.SendAsync(new ArraySegment<byte>(dateBytes), SocketFlags.None);
                            #endregion
                        }
                    }
                    else
                        break;
                }
            }
            catch (SocketException ex)
            {
                _log.Error(ex, "{ipSiPort} {ex.SocketErrorCode} - {ex.Message}", ipSiPort, ex.SocketErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }
            finally
            {
                // Runs on every exit from the loop and closes the client. A client already closed
                // by StartServerAsync ends up here too.
                _log.Error("{ipSiPort} s-a deconectat", ipSiPort);
                try
                {
                    client.Close();
                    client.Dispose();
                }
                catch (ObjectDisposedException) { }
            }
        }

        (decimal pret, string denumire) GetProdus(string cod)
        {
            try
            {
                // Doubling "]" keeps the company name inside its bracketed identifier in the query
                // text.
                string societate = _societate.Replace("]", "]]");
                SqlParameter[] parameters = [new("@cod", cod), new("@pl_gest", _pl_gest), new("@id_gest", _id_gest)];
                // Finds the product either by its own cod_ext in nomen3 or by a nomen4 row
                // described as 'Cod origine' that points to it. It then takes the VAT-inclusive
                // price returned by sel_pret_lista for the task's pl_gest and id_gest.
                DataTable dtPreturi = Sql.ExecuteQuery($@"SELECT TOP 1 p.puv_tva, n3.denumire
    FROM [{societate}].[dbo].[nomen3] n3
    CROSS APPLY [{societate}].[dbo].[sel_pret_lista](NULL, @pl_gest, @id_gest, n3.pct_lcr, n3.id, 'GAA', NULL, NULL, NULL, 1, 1) p
    WHERE n3.cod_ext = @cod 
        OR EXISTS(SELECT cod_ext 
                    FROM [{societate}].[dbo].[nomen4] 
                    WHERE n3.pct_lcr = pl_pr AND n3.id = id_pr AND descriere = 'Cod origine' AND cod_ext = @cod)", parameters, CommandType.Text);

                // The casts expect a non-NULL decimal price and string name. Anything else throws
                // and falls back to the not-found result.
                if (dtPreturi.Rows.Count > 0)
                    return ((decimal)dtPreturi.Rows[0]["puv_tva"], (string)dtPreturi.Rows[0]["denumire"]);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "{V}", ex.Message);
            }

            // Reached when no row matched or the query failed.
            return (0, "Produs negasit");
        }
    }
}
