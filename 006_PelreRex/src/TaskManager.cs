/*
 * Runs as a hosted background service that starts and schedules database-defined jobs. On start it
 * resets every job's status and begins a loop that ticks every three seconds. The first tick
 * launches a fixed set of permanent workers. Every tick reads the non-permanent jobs from a view
 * and checks each one's enabled flag, time window and cron schedule, then hands due jobs to
 * TaskMain.Run by type code. One linked cancellation token is shared by the loop and every started
 * job, and StopAsync cancels it.
 */
using Cronos;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PelreRex
{
    public sealed class TaskManager(): IHostedService
    {
        readonly ILogger _log = Log.ForContext<TaskManager>();
        /// <summary>
        /// Null until StartAsync runs; StopAsync uses the null to tell that the service never
        /// started.
        /// </summary>
        private Task _executingTask;
        /// <summary>
        /// Linked to the host's start token and passed to every job, so cancelling it ends the loop
        /// and signals every job started here.
        /// </summary>
        private CancellationTokenSource _stopToken;

        /// <summary>
        /// Set after the first tick, so the permanent workers start once per instance; nothing
        /// resets it.
        /// </summary>
        private bool _taskuriPermanentePornite;


        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Must be created before Work runs, because Work reads this token right away.
            _stopToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Clears every row's status, because SelecteazaTask skips any job whose status is
            // above zero.
            Sql.ExecuteNonQuery(@"UPDATE xecutive.dbo.tasks SET status = 0", null);

            // Work runs synchronously only up to its first timer wait, so it normally comes back
            // incomplete and the host is not blocked.
            _executingTask = Work();
            if (_executingTask.IsCompleted)
            {
                // Work can already be complete here, for example when the token was cancelled at
                // start; returning it lets the host see that outcome.
                return _executingTask;
            }
            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if(_executingTask == null)
            {
                return;
            }

            try
            {
                // Signals the loop and every job holding the shared token.
                _stopToken?.Cancel();
            }
            finally
            {
                var tcs = new TaskCompletionSource<object>();
                using var _ = cancellationToken.Register(static s => ((TaskCompletionSource<object>)s).SetCanceled(), tcs);
                // Waits for the loop to end or for the host's stop token, whichever comes first;
                // the canceled helper task makes WhenAny return without throwing, so a timed-out
                // stop still returns normally.
                await Task.WhenAny(_executingTask, tcs.Task).ConfigureAwait(false);
            }
        }

        private async Task Work()
            {
            try
            {
                // Each tick runs ExecutaTaskuri to completion before the next wait, so ticks never
                // overlap.
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
                // Once the token is cancelled, WaitForNextTickAsync throws
                // OperationCanceledException, and the empty catch below turns that into a quiet
                // exit.
                while (!_stopToken.Token.IsCancellationRequested && await timer.WaitForNextTickAsync(_stopToken.Token))
                {
                    try
                    {
                        ExecutaTaskuri();
                    }
                    catch (Exception ex)
                    {
                        // Logging the error instead of rethrowing keeps one failing tick from
                        // ending the loop.
                        _log.Error(ex, "Eroare la executia task-urilor");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public const int IntervalWorkerPermanent = 3000;


        private void ExecutaTaskuri()
        {
            // When this check returns true, the shared token is cancelled; the loop stops at its
            // next wait and every running job is signalled.
            if (Utile.IsUpdatingOrNotUpdated("XECUTIVE", _log))
            {
                _stopToken.Cancel();
                return;
            }

            // All jobs in a tick are judged against this one instant.
            var dataStart = DateTime.Now;
            if (!_taskuriPermanentePornite)
            {
                StartTaskuriPermanente(dataStart);
                _taskuriPermanentePornite = true;
            }

            // MDB rows take start_run_date as their reference and other rows take last_run_date,
            // falling back to start_run_date; a null cron expression becomes an empty string, and
            // the run column is always false.
            var dtTaskuri = Sql.ExecuteQuery(
                @"SELECT CAST(0 AS BIT) AS run, 
                         data_referinta = IIF(type = 'MDB', start_run_date, ISNULL(last_run_date, start_run_date)), 
                         cronos_expr = ISNULL(cronos_expr, ''), schedule_id, type, id, uid, name, 
                         dir_salvari, nr_salvari, nr_zile, login, parola, inchide_calc, mentenanta_bd, timeout, enabled, 
                         replicare_email, nivel_log, id_leg, status, start_datetime, end_datetime, schedule_name, mail_usr
                    FROM [xecutive].[dbo].[tasks_view]
                    WHERE type NOT IN ('PAR','ERO','EMP','EMC') AND permanent = 0");

            for (var i = 0; i < dtTaskuri.Rows.Count; i++)
            {
                // Rows are handled one after another, so an exception on one row skips the rest of
                // this tick.
                SelecteazaTask(new TaskInfo(dtTaskuri.Rows[i]), dataStart);
            }
        }

        private void StartTaskuriPermanente(DateTime dataStart)
        {
            // Each worker gets its own long-running task, a fixed Uid and the shared token; the
            // returned tasks are not kept.
            StartLongRunningTask(() => TaskMain.Run<TaskMesajeEmail>(new TaskInfo { Type = "EML", Name = "Trimitere email-uri", Uid = new Guid("474BEB11-EBCF-4D7B-872D-35DE38AA406C"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskMesajeUpload>(new TaskInfo { Type = "UPL", Name = "Upload fisiere", Uid = new Guid("930B81CE-10F6-4963-BEEB-002719914C13"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskErpReports>(new TaskInfo { Type = "RAP", Name = "Erp Reports", Uid = new Guid("EE9A581A-E945-49A8-B21A-F7995E8F2532"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskMesajeSms>(new TaskInfo { Type = "SMS", Name = "Trimitere SMS-uri", Uid = new Guid("9881E27B-F42D-487E-9828-3C4CE815C30F"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskDescarcarePatch>(new TaskInfo { Type = "PAT", Name = "Download patch", Uid = new Guid("7CA78DDC-029F-4101-8066-F7232743A208"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskMesajeHttp>(new TaskInfo { Type = "HTP", Name = "Mesaje HTTP", Uid = new Guid("B9C9D8DE-A8A9-46B0-BD45-B7D76ED28B86"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskMesajeWhatsApp>(new TaskInfo { Type = "WAP", Name = "Mesaje WhatsApp", Uid = new Guid("D26FE574-092F-450D-9AD6-DEA74BA8C041"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);

            StartLongRunningTask(() => TaskMain.Run<TaskColectareNoteContabile>(new TaskInfo { Type = "COL", Name = "Colectare note contabile", Uid = new Guid("3660F0CB-64F0-4A71-A0B2-416A22F8DC19"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskDosareContabileEFactTrim>(new TaskInfo { Type = "DOS", Name = "Dosare contabile eFactura - Trimitere", Uid = new Guid("E82ECD4D-EBEE-43D6-AE1F-EECEA3B589CA"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.AboveNormal);
            StartLongRunningTask(() => TaskMain.Run<TaskDosareContabileETranspTrim>(new TaskInfo { Type = "TRA", Name = "Dosare contabile eTransport - Trimitere", Uid = new Guid("130C2716-86E3-494D-84EC-FCA1B7F5904F"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.AboveNormal);
            StartLongRunningTask(() => TaskMain.Run<TaskDosareContabileEFactDesc>(new TaskInfo { Type = "DEF", Name = "Dosare contabile eFactura - Descarcare", Uid = new Guid("C1578EED-1E57-4F6A-B524-F335FC700DA2"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskDosareContabileETranspDesc>(new TaskInfo { Type = "DET", Name = "Dosare contabile eTransport - Descarcare", Uid = new Guid("6F0D2C57-3B8E-4A51-9C1E-2D7A4B9E8F13"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            StartLongRunningTask(() => TaskMain.Run<TaskDosareContabileProcesare>(new TaskInfo { Type = "DEP", Name = "Dosare contabile - Procesare", Uid = new Guid("32387865-CC3E-4A94-9C6D-95BF82BD0EFB"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);

            // The archive worker is skipped while a debugger is attached, unless the machine has
            // the listed name.
            if (!Debugger.IsAttached || Environment.MachineName.Equals("SERVERVM", StringComparison.InvariantCultureIgnoreCase))
            {
                StartLongRunningTask(() => TaskMain.Run<TaskOperatiiArhiva>(new TaskInfo { Type = "ARH", Name = "Fisiere arhiva", Uid = new Guid("4D08380C-04C7-49AB-B5CD-A2A550E7DB78"), NivelLog = TipLog.Info, StartTime = dataStart }, _stopToken.Token), ThreadPriority.Normal);
            }
        }
        private Task StartLongRunningTask(Func<Task> taskFunc, ThreadPriority threadPriority = ThreadPriority.Normal)
        {
            // StartNew with an async lambda returns a Task<Task>, whose outer task completes at
            // the lambda's first incomplete await, so the dedicated thread and its priority cover
            // only the part of taskFunc that runs before that point.
            return Task.Factory.StartNew(async () =>
            {
                Thread.CurrentThread.Priority = threadPriority;
                await taskFunc();
            }, _stopToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void SelecteazaTask(TaskInfo tp, DateTime dataNow)
        {
            // MON and SCN bypass the status, enabled and schedule checks on every tick; StartTask
            // then uses Enabled to choose between running and stopping them.
            if (tp.Type is "MON" or "SCN")
            {
                StartTask(tp, dataNow);
                return;
            }

            if (tp.Status > 0)
            {
                return;
            }

            if (!tp.Enabled)
            {
                return;
            }

            if (!tp.ScheduleId.HasValue)
            {
                return;
            }

            // A job with no reference date has no schedule base, so it starts at once.
            if (!tp.DataReferinta.HasValue)
            {
                StartTask(tp, dataNow);
                return;
            }

            // Truncates to the whole minute, e.g. 10:07:42.5 becomes 10:07:00, so all comparisons
            // below use minute precision.
            var nowMinutes = dataNow.AddTicks(-dataNow.Ticks % TimeSpan.TicksPerMinute);

            // The start and end bounds are inclusive at minute precision.
            if (tp.StartDateTime is not null && nowMinutes < tp.StartDateTime.Value.AddTicks(-tp.StartDateTime.Value.Ticks % TimeSpan.TicksPerMinute))
            {
                return;
            }
            if (tp.EndDateTime is not null && nowMinutes > tp.EndDateTime.Value.AddTicks(-tp.EndDateTime.Value.Ticks % TimeSpan.TicksPerMinute))
            {
                return;
            }

            string cronExpr = tp.CronosExpr;
            if (!CronExpression.TryParse(cronExpr, out CronExpression cronExpression))
            {
                // Goes through the static Log rather than _log, and it repeats on every tick while
                // the expression stays unparsable.
                Log.Error("Format cron invalid: [{cronExpr}] - ({tp.ScheduleName})", cronExpr, tp.ScheduleName);
                return;
            }

            var dataRef = tp.DataReferinta.Value;
            var refMinutes = dataRef.AddTicks(-dataRef.Ticks % TimeSpan.TicksPerMinute);

            // Finds the first occurrence strictly after the reference minute, computed from UTC
            // with the local zone passed to Cronos, then converted back to local time.
            DateTime? nextOccurrence = cronExpression.GetNextOccurrence(refMinutes.ToUniversalTime(), TimeZoneInfo.Local, inclusive: false);
            DateTime localDateTime = nextOccurrence != null ? nextOccurrence.Value.ToLocalTime() : DateTime.MaxValue;
            DateTime nextMinutes = localDateTime.AddTicks(-localDateTime.Ticks % TimeSpan.TicksPerMinute);

            if (nextMinutes == DateTime.MaxValue)
            {
                return;
            }

            var timeSpan = nowMinutes - nextMinutes;

            // Starts the job once its next occurrence is due or past. Example: last run 10:00:20
            // with a cron of every 15 minutes gives reference 10:00 and next 10:15; at 10:15:02
            // the difference is 0, so it starts; at 10:14:59 it is -1, so it waits. A late tick
            // still starts the job.
            if (timeSpan.TotalMinutes >= 0)
            {
                StartTask(tp, dataNow);
            }
        }

        /// <summary>
        /// Stamps the start time, then maps the type code to a worker class; unknown codes do
        /// nothing. Cases are tested in order, so a BAK job with MailUsr true and any other name
        /// matches no case.
        /// </summary>
        private void StartTask(TaskInfo tp, DateTime dataNow)
        {
            tp.StartTime = dataNow;
            switch (tp.Type)
            {
                case "EMG":
                    TaskMain.Run<TaskMagazinOnline>(tp, _stopToken.Token);
                    break;

                case "RPD":
                    TaskMain.Run<TaskRapoarte>(tp, _stopToken.Token);
                    break;

                case "BAK" when tp.Name == "Salvari Nexus Cloud" && tp.MailUsr:
                    TaskMain.Run<TaskBackupDigiStorage>(tp, _stopToken.Token);
                    break;

                case "BAK" when !tp.MailUsr:
                    TaskMain.Run<TaskBackup>(tp, _stopToken.Token);
                    break;

                case "AVR":
                    TaskMain.Run<TaskAvertizari>(tp, _stopToken.Token);
                    break;

                case "DOC":
                    TaskMain.Run<TaskImportEdi>(tp, _stopToken.Token);
                    break;

                case "MDB":
                    TaskMain.Run<TaskMentenanta>(tp, _stopToken.Token);
                    break;

                case "VAL":
                    TaskMain.Run<TaskCursuriValutare>(tp, _stopToken.Token);
                    break;

                case "MPO":
                    TaskMain.Run<TaskPortalEmail>(tp, _stopToken.Token);
                    break;

                case "TRI" or "PRI":
                    TaskMain.Run<TaskReplicare>(tp, _stopToken.Token);
                    break;

                case "PRC":
                    TaskMain.Run<TaskProceduri>(tp, _stopToken.Token);
                    break;

                case "AOM":
                    TaskMain.Run<TaskBackupAomei>(tp, _stopToken.Token);
                    break;

                case "REC":
                    TaskMain.Run<TaskRecomandariProduse>(tp, _stopToken.Token);
                    break;

                case "REG":
                    TaskMain.Run<TaskReges>(tp, _stopToken.Token);
                    break;

                case "PLT":
                    TaskMain.Run<TaskPlati>(tp, _stopToken.Token);
                    break;

                // Enabled MON and SCN jobs run and disabled ones are stopped, because
                // SelecteazaTask sends them here on every tick.
                case "MON" when tp.Enabled:
                    TaskMain.Run<TaskMonitorizareAcces>(tp, _stopToken.Token);
                    break;

                case "MON":
                    TaskMain.Stop(tp);
                    break;

                case "SCN" when tp.Enabled:
                    TaskMain.Run<TaskScanareCodBare>(tp, _stopToken.Token);
                    break;

                case "SCN":
                    TaskMain.Stop(tp);
                    break;

            }
        }
    }
}
