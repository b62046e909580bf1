/*
 * For each company returned by GetSocietatiTask, Run starts three loops and waits for all of them.
 * The first sends the oldest unanswered row of ht_online_msg to its controller's IP over TCP and
 * stores the reply. The second calls ht_online_ver_ctrl every 15 minutes for devices whose id_ctrl
 * is NULL. The third accepts incoming TCP connections, stores each received event through
 * ht_online_events_insert and answers with a fixed acknowledgement. Both TCP paths read through
 * CitesteStreamClientAsync, which stops at a trailing byte 3, a full buffer or 3 seconds of
 * silence. Each loop pauses while Utile.IsUpdatingOrNotUpdated reports the company database.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelreRex
{
    class TaskMonitorizareAcces : TaskMain
    {
        /// <summary>
        /// Acknowledgement returned to a device only after its event has been stored. The next
        /// field holds its ASCII bytes, built once per instance.
        /// </summary>
        private const string _raspunsOKStr = "ˀ00\u0003";
        private readonly byte[] _raspunsOKBytes = Encoding.ASCII.GetBytes(_raspunsOKStr);

        protected override async Task Run()
        {
            try
            {
                DataTable dtSocietati = _taskInfo.GetSocietatiTask();
                // With no valid companies, no loop starts and Run ends after logging the error.
                if (dtSocietati.Rows.Count == 0)
                {
                    _log.Error("Acest task nu are societati selectate sau acestea nu sunt valide.");
                    return;
                }

                _log.Information("Pornesc taskurile pentru monitorizare");

                List<Task> monitorizare = [];
                foreach (DataRow row in dtSocietati.Rows)
                {
                    string denSocietate = row["denumire"].ToString().Trim();
                    ILogger log = _log.ForContext("Societate", denSocietate);
                    // Three loops per company, all passed the company name and a logger tagged
                    // with it.
                    monitorizare.AddRange([
                        SubTask_TrimiterePrimireMesajeHotel(denSocietate, log),
                        SubTask_SetariControler(denSocietate, log),
                        SubTask_ReceptionareEvenimenteUsi(denSocietate, log)
                    ]);
                }

                // WhenAll completes only after every loop has ended, so a failure in one loop
                // surfaces only when the others have stopped too. A cancellation-only outcome
                // lands in the OperationCanceledException catch.
                await Task.WhenAll(monitorizare);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log.Error(ex, "Taskurile pentru monitorizare s-au terminat cu erori");
            }
            finally
            {
                _log.Information("Am oprit taskurile pentru monitorizare");
            }
        }

        /// <summary>
        /// Trimiterea/primirea mesajelor la usi
        /// </summary>
        async Task SubTask_TrimiterePrimireMesajeHotel(string societate, ILogger log)
        {
            // Remote port the controllers are contacted on; it is fixed for every company.
            int portClient = 27016;
            try
            {
                log.Information("Initializare trimitere/primire mesaje pe portul: {portClient}", portClient.ToString());

                // Pause before the next pass: 1000 ms when the queue is empty or a send failed, 3000 ms
                // while the database is updating, 0 ms right after a message so the queue drains back
                // to back.
                int timpAsteptare = 1000;

                using SqlConnection taskConnection = new(Sql.ConnectionString);
                // One connection per company is opened once, switched to the company database and
                // reused for every pass of this loop.
                taskConnection.Open();
                taskConnection.ChangeDatabase(societate);

                #region Query text
                // Picks one message per pass: the lowest id still without a reply, together with
                // the IP of the controller it is addressed to.
                string queryMesaje = @"SELECT TOP 1 m.id, m.mesaj, d.ip
                                            FROM dbo.ht_online_msg m
                                            INNER JOIN dbo.ht_online_disp d ON m.id_ctrl = d.id
                                            WHERE m.raspuns IS NULL
                                            ORDER BY m.id";
                #endregion

                while (!_token.IsCancellationRequested)
                {
                    try
                    {
                        if (Utile.IsUpdatingOrNotUpdated(societate, log))
                        {
                            log.Information("Baza de date {denSocietate} se actualizeaza.", societate);
                            timpAsteptare = 3000;
                            // continue still runs the finally below, so the 3000 ms pause applies
                            // before the next check.
                            continue;
                        }

                        DataTable dtMesaj = Sql.ExecuteQuery(queryMesaje, null, CommandType.Text, taskConnection);
                        if (dtMesaj.Rows.Count == 0)
                        {
                            timpAsteptare = 1000;
                            continue;
                        }

                        // Reset on each message, so a pass that gets no reply waits 1000 ms. Only
                        // a stored reply drops the pause to 0.
                        timpAsteptare = 1000;

                        object id = dtMesaj.Rows[0]["id"];
                        string ipClient = dtMesaj.Rows[0]["ip"].ToString().Trim();
                        string mesajTrimitere = dtMesaj.Rows[0]["mesaj"].ToString().Trim();

                        string? raspuns = null;
                        using (TcpClient tcpClient = new() { NoDelay = true })
                        {
                            log.Information("Conectare IP={ipClient}, port={portClient}", ipClient, portClient.ToString().Trim());
                            // The connect gets at most 3 seconds. A connection still not up then
                            // raises the exception below, which the catch turns into a log entry,
                            // a notification and a 1000 ms pause.
                            await Task.WhenAny(tcpClient.ConnectAsync(ipClient, portClient), Task.Delay(3000));
                            if (!tcpClient.Connected)
                            {
                                throw new Exception("Conectare nereusita la " + ipClient + ":" + portClient.ToString());
                            }

                            using NetworkStream networkStream = tcpClient.GetStream();

                            #region Golim buffer-ul pt. "task dead time"
                            // Drains bytes already waiting on the new connection, so the reply
                            // read after sending is not mixed with earlier data.
                            while (tcpClient.Available > 0)
                            {
                                var buffTMP = new byte[tcpClient.Available];
                                await networkStream.ReadExactlyAsync(buffTMP);
                            }
                            #endregion

                            #region Trimitem mesajul
                            byte[] toSend = Encoding.ASCII.GetBytes(mesajTrimitere);
                            await networkStream.WriteAsync(toSend);
                            log.Information("Trimis mesaj={mesajTrimitere}, IP={ipClient}, port={portClient}", mesajTrimitere, ipClient, portClient.ToString().Trim());
                            #endregion

                            raspuns = await CitesteStreamClientAsync(networkStream, log);

                        }

                        // A null reply leaves raspuns NULL in the table, so the same row is picked
                        // again on the next pass after 1000 ms.
                        if (raspuns != null)
                        {
                            log.Information("Primit mesaj={raspuns}, IP={ipClient}, port={portClient}", raspuns, ipClient, portClient.ToString().Trim());
                            SqlParameter[] parameters = [new SqlParameter("@raspuns", raspuns), new SqlParameter("@id", id)];
                            Sql.ExecuteNonQuery(@"UPDATE dbo.ht_online_msg SET raspuns = @raspuns WHERE id = @id", parameters, CommandType.Text, taskConnection);
                            timpAsteptare = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "{V}", ex.Message);
                        timpAsteptare = 1000;

                        // Every failed pass, including a failed connect, also sends a notification
                        // through Utile.Notificare.
                        Utile.Notificare(_taskInfo, "Eroare Evenimente hotel", ex.Message, TipLog.Error, societate, "", true);
                    }
                    finally
                    {
                        // Delay with the token throws once cancelled. That exception leaves the
                        // loop and is logged by the outer catch.
                        await Task.Delay(timpAsteptare, _token);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors opening the connection or leaving the loop end this loop for the company;
                // the other two loops keep running.
                log.Error(ex, "{V}", ex.Message);
            }
        }


        /// <summary>
        /// Verificam daca s-a actualizat versiunea controlerului
        /// </summary>
        async Task SubTask_SetariControler(string societate, ILogger log)
        {
            log.Information("Setari controller...");

            // Pause between full passes over the devices.
            TimeSpan timeSpan = TimeSpan.FromMinutes(15);

            while (!_token.IsCancellationRequested)
            {
                try
                {
                    // While the database is updating, the check retries every 3 seconds instead of
                    // waiting the full 15 minutes.
                    if (Utile.IsUpdatingOrNotUpdated(societate, log))
                    {
                        log.Information("Baza de date {denSocietate} se actualizeaza.", societate);
                        await Task.Delay(3000, _token);
                        continue;
                    }

                    using SqlConnection taskConnection = new(Sql.ConnectionString);
                    taskConnection.Open();
                    taskConnection.ChangeDatabase(societate);

                    DataTable dtCtrl = Sql.ExecuteQuery("SELECT id FROM dbo.ht_online_disp WHERE id_ctrl IS NULL", null, CommandType.Text, taskConnection);
                    if (dtCtrl.Rows.Count > 0)
                    {
                        foreach (DataRow rowCtrl in dtCtrl.Rows)
                        {
                            if (_token.IsCancellationRequested)
                                return;

                            // Each device has its own try, so one failing ht_online_ver_ctrl call
                            // does not skip the remaining devices.
                            try
                            {
                                SqlParameter[] parameters = [new SqlParameter("@id_ctrl", rowCtrl["id"])];
                                Sql.ExecuteNonQuery("ht_online_ver_ctrl", parameters, CommandType.StoredProcedure, taskConnection);
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex, "{V}", ex.Message);
                                Utile.Notificare(_taskInfo, "Eroare Evenimente hotel", ex.Message, TipLog.Error, societate, "", true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, "{V}", ex.Message);
                    Utile.Notificare(_taskInfo, "Eroare Evenimente hotel", ex.Message, TipLog.Error, societate, "", true);
                }

                // Once cancelled, this delay throws out of the method, and Run's WhenAll then sees
                // a cancelled task.
                await Task.Delay(timeSpan, _token);
            }
        }

        /// <summary>
        /// Primim evenimente de la dispozitivele ce sunt apelate
        /// </summary>
        async Task SubTask_ReceptionareEvenimenteUsi(string societate, ILogger log)
        {
            TcpListener? tcpListener = null;
            int portTcp = 27015;
            try
            {
                log.Information("Pornesc receptionarea evenimentelor pe portul: {portTcp}", portTcp.ToString().Trim());

                // Listens on every local interface at a fixed port for connections started by the
                // devices.
                tcpListener = new TcpListener(IPAddress.Any, portTcp);
                tcpListener.Start();

                while (!_token.IsCancellationRequested)
                {
                    try
                    {
                        if (Utile.IsUpdatingOrNotUpdated(societate, log))
                        {
                            // This delay has no token, so cancellation is only noticed at the loop
                            // condition.
                            await Task.Delay(3000);
                            continue;
                        }

                        // Polling Pending instead of awaiting an accept lets the loop recheck
                        // cancellation and the update state about every 300 ms. Connections are
                        // handled one at a time, and the next accept waits until the current one
                        // is done.
                        if (tcpListener.Pending())
                        {
                            using TcpClient tcpClient = await tcpListener.AcceptTcpClientAsync();
                            await ProceseazaConexiuneClientUsaAsync(tcpClient, societate, log);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Eroare receptionare evenimente hotel: {Message}", ex.Message);
                    }

                    await Task.Delay(300);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Eroare la receptionarea evenimentelor de la usi");
                Utile.Notificare(_taskInfo, "Eroare Evenimente hotel", ex.Message, TipLog.Error, societate, "", true);
            }
            finally
            {
                log.Information("Opresc receptionarea evenimentelor pe portul {portTcp}", portTcp.ToString().Trim());
                // Stop in the finally releases the port on every way out of the loop.
                tcpListener?.Stop();
            }
        }

        /// <summary>
        /// Citeste datele receptionate de la client
        /// </summary>
        async Task<string?> CitesteStreamClientAsync(NetworkStream networkStream, ILogger log)
        {
            try
            {
                // The token source below is what bounds the awaited reads.
                networkStream.ReadTimeout = 3000;
                using CancellationTokenSource ctsCitire = new(3000);

                // When the 500 bytes are full, the next read asks for 0 bytes, returns 0 and ends
                // the loop.
                byte[] bufferCitire = new byte[500]; //500 ar fi max
                int citireChunk = 0, pozitieBuffer = 0;

                try
                {
                    while ((citireChunk = await networkStream.ReadAsync(bufferCitire, pozitieBuffer, bufferCitire.Length - pozitieBuffer, ctsCitire.Token)) > 0)
                    {
                        // Each received chunk restarts the 3-second timer, so the limit counts
                        // silence rather than total time.
                        ctsCitire.CancelAfter(3000);
                        pozitieBuffer += citireChunk;
                        // A message ends when the last byte received so far is 3. For example,
                        // chunks "AB" and "C" plus byte 3 give pozitieBuffer 4 and bufferCitire[3]
                        // == 3, which stops the read.
                        if (bufferCitire[pozitieBuffer - 1] == 3) break;
                    }
                }
                catch (IOException ex)
                {
                    // Only an IOException wrapping a SocketException with error code 10060 is
                    // swallowed. Any other IOException goes to the outer catch, which logs it and
                    // returns null.
                    if (ex.InnerException is not SocketException || ((SocketException)ex.InnerException).ErrorCode != 10060)
                        throw;
                }
                catch (OperationCanceledException) when (ctsCitire.IsCancellationRequested)
                {
                    // The read timed out; whatever arrived is kept.
                }

                // Whatever arrived before a timeout or close is returned. No bytes at all gives
                // null, which callers treat as no reply.
                if (pozitieBuffer > 0)
                    return Encoding.ASCII.GetString(bufferCitire, 0, pozitieBuffer);

            }
            catch (Exception ex)
            {
                log.Error(ex, "Eroare la citirea streamului de la client");
            }

            return null;
        }


        /// <summary>
        /// Proceseaza conversatia procedeului de receptionare eveniment
        /// </summary>
        async Task ProceseazaConexiuneClientUsaAsync(TcpClient tcpClient, string denSocietate, ILogger log)
        {
            try
            {
                // The remote endpoint of the accepted socket supplies the IP that is stored as the
                // event's source.
                IPEndPoint remoteIpEndPoint = (IPEndPoint?)tcpClient.Client.RemoteEndPoint;
                string ipClient = remoteIpEndPoint.Address.ToString();
                string portClient = remoteIpEndPoint.Port.ToString().Trim();

                string? raspuns;
                using (NetworkStream networkStream = tcpClient.GetStream())
                {
                    raspuns = await CitesteStreamClientAsync(networkStream, log);
                    if (raspuns != null)
                    {
                        log.Information("Primit mesaj={raspuns}, IP={ipClient}, port={portClient}", raspuns, ipClient, portClient);

                        // The acknowledgement is sent only when the insert succeeded. Otherwise
                        // the device gets nothing and the connection closes when the stream and
                        // client are disposed.
                        if (SP_HtOnlineEventsInsert(ipClient, raspuns, denSocietate, log))
                        {
                            await networkStream.WriteAsync(_raspunsOKBytes);
                            log.Information("Trimis mesaj={_raspunsOKStr}, IP={ipClient}, port={portClient}", _raspunsOKStr, ipClient, portClient);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Eroare la procesarea conexiunii client");
            }
        }

        /// <summary>
        /// Procedura de inregistrare eveniment receptionat
        /// </summary>
        bool SP_HtOnlineEventsInsert(string ipSursa, string continut, string denSocietate, ILogger log)
        {
            try
            {
                SqlParameter[] parameters = [
                    new("@ip_sursa", ipSursa),
                    new("@continut", continut),
                ];
                // Runs through a three-part name in the company database instead of through a
                // per-loop connection.
                Sql.ExecuteNonQuery($"[{denSocietate}].dbo.ht_online_events_insert", parameters, CommandType.StoredProcedure);

                // true tells the caller that it may acknowledge the event; any exception is logged
                // and returns false.
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex, "Eroare la executia procedurii 'ht_online_events_insert'");
            }

            return false;
        }
    }
}
