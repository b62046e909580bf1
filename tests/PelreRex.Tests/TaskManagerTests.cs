/*
 * Drives TaskManager the way the host does: StartAsync, a number of waits of 3.1 seconds, then
 * StopAsync, all against the shared fixture. Each task runs dbo.Tasks_Proceduri in the firma_test
 * database, which writes a journal row with the task id and the task's status in
 * xecutive.dbo.tasks at that moment. The constructor rebuilds that database's objects, clears the
 * task, link and schedule tables and drains the collected log, so each test sees only its own
 * tasks and messages. Task adds a schedule and a task linked to firma_test, RunScheduler runs the
 * host cycle, and Runs reads the journal back in insertion order.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Serilog.Events;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// The scheduler as the host runs it (StartAsync, its 3-second ticks, StopAsync), with PRC tasks whose
/// procedure records each run, and the task's status at that moment, in the company database.
/// </summary>
[Collection("PelreRex")]
public class TaskManagerTests
{
    readonly StandIn _standIn;

    public TaskManagerTests(StandIn standIn)
    {
        _standIn = standIn;
        // The setup can run again safely: the database is created only when absent, the function
        // and procedure use CREATE OR ALTER, and the journal table is created once. fVersiune
        // returns a single row with versiune 1.
        standIn.Exec(@"IF DB_ID('firma_test') IS NULL CREATE DATABASE firma_test
GO
USE firma_test
GO
CREATE OR ALTER FUNCTION dbo.fVersiune() RETURNS TABLE AS RETURN (SELECT 1 AS versiune)
GO
IF OBJECT_ID('dbo.jurnal') IS NULL CREATE TABLE dbo.jurnal (id INT IDENTITY(1,1) PRIMARY KEY, id_task INT NOT NULL, status TINYINT NULL, data DATETIME NOT NULL DEFAULT GETDATE())
GO
CREATE OR ALTER PROCEDURE dbo.Tasks_Proceduri @id_task INT AS
BEGIN
    SET NOCOUNT ON
    INSERT INTO dbo.jurnal (id_task, status) SELECT @id_task, status FROM xecutive.dbo.tasks WHERE id = @id_task
    SELECT 'rulat ' + CAST(@id_task AS VARCHAR(10)) AS mesaj
END
GO
DELETE FROM firma_test.dbo.jurnal
DELETE FROM xecutive.dbo.tasks
DELETE FROM xecutive.dbo.tasks_societati
DELETE FROM xecutive.dbo.tasks_schedule
IF NOT EXISTS (SELECT 1 FROM xecutive.dbo.societati WHERE denumire = 'firma_test') INSERT INTO xecutive.dbo.societati (denumire) VALUES ('firma_test')");
        // Drops log events left by earlier tests, since Messages reads the queue that the whole
        // collection shares.
        while (standIn.Events.TryDequeue(out _)) { }
    }

    /// <summary>Adds a PRC task of firma_test on a new schedule; returns its id.</summary>
    static int Task(string name, string cron, string lastRun, string start = null, string end = null, bool enabled = true, string type = "PRC")
    {
        // A null start or end is bound as DBNull, so that window bound is stored as NULL.
        Sql.ExecuteNonQuery("INSERT INTO xecutive.dbo.tasks_schedule (name, cronos_expr, start_datetime, end_datetime) VALUES (@n, @c, @s, @e)",
            [new SqlParameter("@n", name), new SqlParameter("@c", cron), new SqlParameter("@s", (object)start ?? DBNull.Value), new SqlParameter("@e", (object)end ?? DBNull.Value)]);
        // The task takes the newest schedule through MAX(id). lastRun is pasted into the SQL text,
        // not bound, so callers pass T-SQL expressions such as NULL, GETDATE() or DATEADD(...).
        // The task is linked to firma_test and its identity is returned as an int.
        return Sql.ExecuteScalar<int>($@"INSERT INTO xecutive.dbo.tasks (name, type, enabled, schedule_id, last_run_date)
    VALUES (@n, @t, @en, (SELECT MAX(id) FROM xecutive.dbo.tasks_schedule), {lastRun});
DECLARE @id INT = SCOPE_IDENTITY();
INSERT INTO xecutive.dbo.tasks_societati (id_task, id_soc) SELECT @id, id FROM xecutive.dbo.societati WHERE denumire = 'firma_test';
SELECT @id;", [new SqlParameter("@n", name), new SqlParameter("@t", type), new SqlParameter("@en", enabled)]);
    }

    /// <summary>
    /// Returns the time taken just before StartAsync, so tests can bound last_run_date. afterStart
    /// runs once, between StartAsync and the first wait; onTick runs after each wait and gets the
    /// zero-based wait index.
    /// </summary>
    static async Task<DateTime> RunScheduler(int ticks, Action afterStart = null, Action<int> onTick = null)
    {
        // the runs stay inside one minute, so a task due once is due once
        while (DateTime.Now.Second > 40) await System.Threading.Tasks.Task.Delay(500);
        var start = DateTime.Now;
        var manager = new TaskManager();
        await manager.StartAsync(CancellationToken.None);
        afterStart?.Invoke();
        // Each wait is 3.1 seconds, a little longer than the scheduler's 3-second tick, so each
        // wait spans at least one tick.
        for (int i = 0; i < ticks; i++) { await System.Threading.Tasks.Task.Delay(3100); onTick?.Invoke(i); }
        await manager.StopAsync(CancellationToken.None);
        await System.Threading.Tasks.Task.Delay(500);
        return start;
    }

    /// <summary>
    /// One entry per procedure run, in insertion order, as a pair of task id and the status the
    /// task had during that run.
    /// </summary>
    static List<(int id, byte status)> Runs() =>
        [.. Sql.ExecuteQuery("SELECT id_task, status FROM firma_test.dbo.jurnal ORDER BY id").AsEnumerable().Select(r => (r.Field<int>("id_task"), r.Field<byte>("status")))];

    [Fact]
    public async Task DueTaskRunsOnceMarkedRunningAndRecordsItsRun()
    {
        // The task last ran two minutes ago and its cron fires every minute, so it is due at the
        // first tick.
        int id = Task("la fiecare minut", "* * * * *", "DATEADD(MINUTE, -2, GETDATE())");
        var start = await RunScheduler(ticks: 2);

        // started on the first tick, running while its procedure ran, not started again in the same minute
        Assert.Equal([(id, (byte)1)], Runs());
        // After the run the status is back to 0. last_run_date lies between one second before the
        // scheduler started and now.
        var row = Sql.ExecuteQuery("SELECT status, last_run_date FROM xecutive.dbo.tasks WHERE id = @id", [new SqlParameter("@id", id)]).Rows[0];
        Assert.Equal(0, row.Field<byte>("status"));
        Assert.InRange(row.Field<DateTime>("last_run_date"), start.AddSeconds(-1), DateTime.Now);
        Assert.Contains($"\"rulat {id}\"", _standIn.Messages("PRC la fiecare minut"));
        // the permanent workers started once each and polled their queues without an error
        Assert.Single(_standIn.Messages("EML Trimitere email-uri"), "Pornire task");
        // No error-level event appears anywhere in the log collected since the constructor drained
        // it.
        Assert.Empty(_standIn.Messages(min: LogEventLevel.Error));
    }

    [Fact]
    public async Task TasksNotDueOutsideTheirWindowDisabledRunningOrWithABadCronAreNotStarted()
    {
        // This task has never run (last_run_date NULL), so it starts even though its yearly cron
        // is not due. It is the only journal entry expected below.
        int noReference = Task("fara referinta", "0 0 1 1 *", "NULL");
        // Same yearly cron, but this one last ran now, so it is not due.
        Task("nu e timpul", "0 0 1 1 *", "GETDATE()");
        // A start bound a day ahead or an end bound a day past keeps an otherwise due task from
        // starting. The disabled task, the task marked running and the task with an unparsable
        // cron stay out of the journal as well.
        Task("fereastra viitoare", "* * * * *", "DATEADD(MINUTE, -2, GETDATE())", start: DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"));
        Task("fereastra trecuta", "* * * * *", "DATEADD(MINUTE, -2, GETDATE())", end: DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"));
        Task("dezactivat", "* * * * *", "DATEADD(MINUTE, -2, GETDATE())", enabled: false);
        int running = Task("ruleaza deja", "* * * * *", "DATEADD(MINUTE, -2, GETDATE())");
        Task("cron gresit", "nu e cron", "DATEADD(MINUTE, -2, GETDATE())");

        // StartAsync clears every status, so the running mark is set after it, before the first tick
        await RunScheduler(ticks: 2, afterStart: () => Sql.ExecuteNonQuery("UPDATE xecutive.dbo.tasks SET status = 1 WHERE id = @id", [new SqlParameter("@id", running)]));

        // Only the task that has never run reaches the journal.
        Assert.Equal([noReference], Runs().Select(r => r.id));
        // The invalid cron is logged at error level, with both the expression and the task name.
        Assert.Contains("Format cron invalid: [\"nu e cron\"] - (\"cron gresit\")", _standIn.Messages(min: LogEventLevel.Error));
    }

    [Fact]
    public async Task MonitorTaskStartsOnceAndStopsWhenDisabled()
    {
        // A MON task that has never run; it is disabled partway through the run.
        int id = Task("monitor", "* * * * *", "NULL", type: "MON");
        // The update runs after the second wait (index 1), which leaves the third wait for the
        // scheduler to see that the task is disabled.
        await RunScheduler(ticks: 3, onTick: i => { if (i == 1) Sql.ExecuteNonQuery("UPDATE xecutive.dbo.tasks SET enabled = 0 WHERE id = @id", [new SqlParameter("@id", id)]); });

        // Across the three waits, this task's log must hold exactly one start message and exactly
        // one stop message.
        var log = _standIn.Messages("MON monitor");
        Assert.Single(log, "Pornire task");
        Assert.Single(log, "Oprire task");
    }
}
