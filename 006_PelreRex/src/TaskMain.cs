using Microsoft.Data.SqlClient;
using System.Diagnostics;

namespace PelreRex
{
    /// <summary>
    /// Base of every task. Run&lt;T&gt; starts one run and returns at once; the run logs its own
    /// errors. A scheduled task (Id &gt; 0) is marked running in xecutive.dbo.tasks before Run&lt;T&gt;
    /// returns, and when it ends its status goes back to 0 and the tick time is recorded as its
    /// run (last_run_date; start_run_date for MDB), which the scheduler takes as the reference for
    /// the next cron occurrence. The permanent workers (Id 0) write no status.
    /// </summary>
    public abstract class TaskMain
    {
        protected TaskInfo _taskInfo;
        protected ILogger _log;
        protected CancellationToken _token;

        /// <summary>
        /// MON and SCN are handed to Run&lt;T&gt; on every tick while enabled: one instance runs per
        /// task (Uid), on its own token linked to the global one, which Stop cancels.
        /// </summary>
        private static readonly Dictionary<Guid, CancellationTokenSource> _instante = [];
        private static readonly Lock _lockInstante = new();
        private CancellationTokenSource _instanta;

        protected abstract Task Run();

        public static Task Run<T>(TaskInfo taskInfo, CancellationToken token) where T : TaskMain, new()
        {
            var task = new T
            {
                _taskInfo = taskInfo,
                _log = Log.ForContext("Task", $"{taskInfo.Type} {taskInfo.Name}"),
                _token = token,
            };
            try
            {
                if (taskInfo.Type is "MON" or "SCN")
                {
                    lock (_lockInstante)
                    {
                        if (_instante.ContainsKey(taskInfo.Uid))
                        {
                            return Task.CompletedTask;
                        }
                        task._instanta = CancellationTokenSource.CreateLinkedTokenSource(token);
                        task._token = task._instanta.Token;
                        _instante.Add(taskInfo.Uid, task._instanta);
                    }
                }
                if (taskInfo.Id > 0)
                {
                    Sql.ExecuteNonQuery("UPDATE xecutive.dbo.tasks SET status = 1 WHERE id = @id", [new SqlParameter("@id", taskInfo.Id)]);
                }
            }
            catch (Exception ex)
            {
                task._log.Error(ex, "Task-ul nu a putut fi pornit: {V}", ex.Message);
                task.ElibereazaInstanta();
                return Task.CompletedTask;
            }
            // A scheduled run goes to the thread pool so the scheduler's tick is not held up; a
            // permanent worker runs on its caller's thread up to its first await.
            return taskInfo.Id > 0 ? Task.Run(task.Executa) : task.Executa();
        }

        public static void Stop(TaskInfo taskInfo)
        {
            lock (_lockInstante)
            {
                if (_instante.Remove(taskInfo.Uid, out var instanta))
                {
                    Log.ForContext("Task", $"{taskInfo.Type} {taskInfo.Name}").Information("Oprire task");
                    instanta.Cancel();
                }
            }
        }

        private async Task Executa()
        {
            var durata = Stopwatch.StartNew();
            _log.Information("Pornire task");
            try
            {
                await Run();
            }
            catch (OperationCanceledException) when (_token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Task-ul s-a terminat cu eroare: {V}", ex.Message);
            }
            finally
            {
                ElibereazaInstanta();
                if (_taskInfo.Id > 0)
                {
                    try
                    {
                        string coloana = _taskInfo.Type == "MDB" ? "start_run_date" : "last_run_date";
                        Sql.ExecuteNonQuery($"UPDATE xecutive.dbo.tasks SET status = 0, {coloana} = @data WHERE id = @id",
                            [new SqlParameter("@data", _taskInfo.StartTime), new SqlParameter("@id", _taskInfo.Id)]);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Starea task-ului nu a putut fi salvata: {V}", ex.Message);
                    }
                }
                _log.Information("Sfarsit task ({durata})", durata.Elapsed);
            }
        }

        private void ElibereazaInstanta()
        {
            if (_instanta is null)
            {
                return;
            }
            lock (_lockInstante)
            {
                // Stop may already have removed it, and a new instance may stand under the Uid.
                if (_instante.TryGetValue(_taskInfo.Uid, out var instanta) && instanta == _instanta)
                {
                    _instante.Remove(_taskInfo.Uid);
                }
            }
            _instanta.Dispose();
            _instanta = null;
        }
    }
}
