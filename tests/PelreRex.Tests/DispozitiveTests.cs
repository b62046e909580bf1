using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using TcpDevices;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// MON (door controllers: commands to 127.0.0.1:27016, events on 27015, ports fixed in the code) and SCN (price-check
/// terminals on the task's port) against the stand-in devices of stubs/TcpDevices, in the company database hotel_test.
/// </summary>
[Collection("PelreRex")]
public class DispozitiveTests
{
    /// <summary>
    /// STX and ETX frame every command, reply and event exchanged with the devices; ESC starts the
    /// display control sequences in SCN answers.
    /// </summary>
    const string STX = "\u0002", ETX = "\u0003", ESC = "\u001b";
    readonly StandIn _standIn;
    /// <summary>
    /// Identity ids of the MON and SCN rows, read back after the constructor inserts them, for
    /// building each test's TaskInfo.
    /// </summary>
    readonly int _mon, _scn;

    public DispozitiveTests(StandIn standIn)
    {
        _standIn = standIn;
        // The deletes empty the device, message, event, product and task tables before the
        // inserts, so every test sees the same rows. The SCN row's nr_salvari gets a port that is
        // free at this moment, and the tests later read it as info.NrSalvari, the port the task
        // listens on. The cross join links both new tasks to the hotel_test company row.
        standIn.Exec("IF DB_ID('hotel_test') IS NULL CREATE DATABASE hotel_test\nGO\nUSE hotel_test\nGO\n"
            + StandIn.Societate("15_dispozitive.sql") + @"
GO
DELETE FROM hotel_test.dbo.ht_online_msg
DELETE FROM hotel_test.dbo.ht_online_events
DELETE FROM hotel_test.dbo.ht_online_disp
DELETE FROM hotel_test.dbo.nomen3
DELETE FROM hotel_test.dbo.nomen4
INSERT INTO hotel_test.dbo.ht_online_disp (denumire, ip) VALUES ('Usa 101', '127.0.0.1')
INSERT INTO hotel_test.dbo.nomen3 (pct_lcr, id, denumire, cod_ext, puv_tva) VALUES (1, 1, 'Apa minerala 0.5L', '5941234567890', 4.5),
    (1, 2, 'Ciocolata neagra cu alune de padure si stafide 100g', '5940000000011', 12.99),
    (1, 3, 'Set cadou: cana ceramica pictata manual, doua lingurite de argint, cutie de lemn si panglica', '5940000000028', 149)
INSERT INTO hotel_test.dbo.nomen4 (pl_pr, id_pr, descriere, cod_ext) VALUES (1, 1, 'Cod origine', '4001234567894'), (1, 2, 'Alt cod', '4009999999999')
DELETE FROM xecutive.dbo.tasks
DELETE FROM xecutive.dbo.tasks_societati
IF NOT EXISTS (SELECT 1 FROM xecutive.dbo.societati WHERE denumire = 'hotel_test') INSERT INTO xecutive.dbo.societati (denumire) VALUES ('hotel_test')
INSERT INTO xecutive.dbo.tasks (name, type, nr_salvari, bag) VALUES ('Usi', 'MON', 0, ''), ('Preturi', 'SCN', " + FreePort() + @", '{""pl_gest"": 1, ""id_gest"": 10}')
INSERT INTO xecutive.dbo.tasks_societati (id_task, id_soc) SELECT t.id, s.id FROM xecutive.dbo.tasks t, xecutive.dbo.societati s WHERE s.denumire = 'hotel_test'");
        // Filtering by type is enough because the deletes above leave only the two tasks just
        // inserted.
        _mon = Sql.ExecuteScalar<int>("SELECT id FROM xecutive.dbo.tasks WHERE type = 'MON'");
        _scn = Sql.ExecuteScalar<int>("SELECT id FROM xecutive.dbo.tasks WHERE type = 'SCN'");
        // Discards whatever earlier tests left queued in standIn.Events.
        while (standIn.Events.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Binding port 0 lets the OS choose an unused loopback port; the listener is stopped at once
    /// so the port can be handed to the SCN task, and nothing holds it in between.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The task as TaskManager builds it from its row.</summary>
    static TaskInfo Info(int id) => new(Sql.ExecuteQuery(@"SELECT data_referinta = last_run_date, cronos_expr, schedule_id, type, id, uid, name, dir_salvari, nr_salvari,
        nr_zile, login, parola, inchide_calc, mentenanta_bd, timeout, enabled, replicare_email, nivel_log, id_leg, status, start_datetime, end_datetime,
        schedule_name, mail_usr FROM xecutive.dbo.tasks_view WHERE id = @id", [new SqlParameter("@id", id)]).Rows[0]) { StartTime = DateTime.Now };

    /// <summary>
    /// Reads at least once, then every 100 ms until done accepts the value or the deadline passes,
    /// and returns the last value either way, so the caller's assertion reports the timeout. With
    /// the default 15 s that is about 150 reads.
    /// </summary>
    static T Wait<T>(Func<T> read, Func<T, bool> done, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        T value;
        while (!done(value = read()) && DateTime.Now < end) Thread.Sleep(100);
        return value;
    }

    /// <summary>
    /// The tests treat null as "no reply stored yet" and use it as the condition to keep waiting.
    /// </summary>
    static string Raspuns(string mesaj) => Sql.ExecuteScalar<string>("SELECT raspuns FROM hotel_test.dbo.ht_online_msg WHERE mesaj = @m", [new SqlParameter("@m", mesaj)]);

    /// <summary>
    /// Inserts one framed message per ht_online_disp row, which here is the single door 'Usa 101'.
    /// </summary>
    static void Queue(string command) => Sql.ExecuteNonQuery("INSERT INTO hotel_test.dbo.ht_online_msg (id_ctrl, mesaj) SELECT id, @m FROM hotel_test.dbo.ht_online_disp",
        [new SqlParameter("@m", STX + command + ETX)]);

    /// <summary>
    /// Catches a SocketException only while i &lt; 100, so there are up to 100 waits of 100 ms
    /// (about 10 s). The 101st failure and any other exception propagate to the test.
    /// </summary>
    static async Task<T> Retry<T>(Func<Task<T>> connect)
    {
        for (int i = 0; ; i++)
        {
            try { return await connect(); }
            catch (SocketException) when (i < 100) { await Task.Delay(100); }
        }
    }

    /// <summary>
    /// Looks at every active TCP listener on the machine, on any address, and compares only the
    /// port.
    /// </summary>
    static bool Listening(int port) => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);

    /// <summary>
    /// WhenAny returns the delay task if the run has not ended within 10 s, and Assert.Same then
    /// fails the test.
    /// </summary>
    static async Task StopAsync(TaskInfo info, Task run)
    {
        TaskMain.Stop(info);
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
    }

    [Fact]
    public async Task Mon_sends_the_queued_command_and_the_version_request_and_stores_a_door_event()
    {
        // The controller answers on command port 27016 and reports version 2.1. It is started
        // before the task, so the task's first connection succeeds.
        using var controller = DoorController.Start(27016, "2.1");
        // Queued before the task starts, so the task finds it already waiting.
        Queue("OPEN;101");
        var info = Info(_mon);
        var run = TaskMain.Run<TaskMonitorizareAcces>(info, CancellationToken.None);
        try
        {
            // The controller's reply "00" is stored with its STX/ETX framing as the answer to the
            // exact framed command.
            Assert.Equal(STX + "00" + ETX, Wait(() => Raspuns(STX + "OPEN;101" + ETX), r => r != null));
            // the version check queued its command for the controller, which answered with its version
            Assert.Equal(STX + "002.1" + ETX, Wait(() => Raspuns(STX + "VER" + ETX), r => r != null));
            // The queued command reached the controller before the version request.
            Assert.Equal(new[] { "OPEN;101", "VER" }, controller.Commands);

            // Retry covers the time until the task opens its event listener on port 27015.
            string ack = await Retry(() => DoorController.SendEventAsync("EV;101;CARD=00A1B2C3;OPEN"));
            Assert.EndsWith("00" + ETX, ack);
            var ev = Sql.ExecuteQuery("SELECT e.ip_sursa, e.continut, d.denumire FROM hotel_test.dbo.ht_online_events e JOIN hotel_test.dbo.ht_online_disp d ON d.id = e.id_disp");
            // The stored event keeps the sender's address and the whole framed text, and is linked
            // to the device row, as the join to 'Usa 101' shows.
            Assert.Equal(new object[] { "127.0.0.1", STX + "EV;101;CARD=00A1B2C3;OPEN" + ETX, "Usa 101" }, Assert.Single(ev.AsEnumerable()).ItemArray);
        }
        finally { await StopAsync(info, run); }
        // Once stopped, the task no longer holds the event port.
        Assert.False(Listening(27015));
    }

    [Fact]
    public async Task Mon_keeps_a_command_queued_until_the_controller_answers_and_reads_the_answer_up_to_ETX()
    {
        // Nothing listens on 27016 until the test opens its own listener further down.
        Queue("OPEN;102");
        var info = Info(_mon);
        var run = TaskMain.Run<TaskMonitorizareAcces>(info, CancellationToken.None);
        try
        {
            // no controller yet: the command stays unanswered; the failed connection is logged and tried again a second later
            int Failures() => _standIn.Messages("MON Usi").Count(m => m.Contains("Conectare nereusita la 127.0.0.1:27016"));
            // The test waits for the first failure, lets 1.5 s pass, and then expects one to three
            // failures. With retries a second apart that range covers timing slack but rejects a
            // tight loop.
            Wait(Failures, n => n > 0);
            Thread.Sleep(1500);
            Assert.InRange(Failures(), 1, 3);
            Assert.Null(Raspuns(STX + "OPEN;102" + ETX));

            // a controller that answers in two pieces: the reply is read on to ETX
            var listener = new TcpListener(IPAddress.Loopback, 27016);
            // The test plays the controller itself so it can split the reply.
            listener.Start();
            using (var client = await listener.AcceptTcpClientAsync())
            {
                var stream = client.GetStream();
                // The task connects on its next retry, and the first frame it sends is the
                // still-unanswered queued command.
                Assert.Equal(STX + "OPEN;102" + ETX, await DoorController.ReadFrameAsync(stream, TimeSpan.FromSeconds(5)));
                // The reply is split with a 300 ms gap, so storing only the first piece would
                // leave STX+"00" instead of the full "00OK" frame.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(STX + "00"));
                await Task.Delay(300);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("OK" + ETX));
                Assert.Equal(STX + "00OK" + ETX, Wait(() => Raspuns(STX + "OPEN;102" + ETX), r => r != null));
            }
            // Frees 27016 before the event part, which uses port 27015 only.
            listener.Stop();

            // an event that cannot be stored gets no acknowledgment; one sent in pieces is stored whole
            _standIn.Exec("USE hotel_test\nGO\nDROP PROCEDURE dbo.ht_online_events_insert");
            // An empty string means the sender got no acknowledgment frame for the event that
            // could not be stored.
            Assert.Equal("", await Retry(() => DoorController.SendEventAsync("EV;102;LOST")));
            // Recreates the procedure by running the company script again from the test output
            // folder.
            _standIn.Exec("USE hotel_test\nGO\n" + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", "societate", "15_dispozitive.sql")));
            using (var door = new TcpClient())
            {
                // A raw client on the event port lets the event be sent in two writes 300 ms
                // apart.
                await door.ConnectAsync(IPAddress.Loopback, 27015);
                var stream = door.GetStream();
                await stream.WriteAsync(Encoding.ASCII.GetBytes(STX + "EV;102;"));
                await Task.Delay(300);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("CLOSE" + ETX));
                Assert.EndsWith("00" + ETX, await DoorController.ReadFrameAsync(stream, TimeSpan.FromSeconds(10)));
            }
            // Only the event sent in pieces is stored, and it is stored whole; the "LOST" event
            // left no row.
            Assert.Equal(STX + "EV;102;CLOSE" + ETX, Assert.Single(Sql.ExecuteQuery("SELECT continut FROM hotel_test.dbo.ht_online_events").AsEnumerable())[0]);
        }
        finally { await StopAsync(info, run); }
    }

    [Fact]
    public async Task Scn_answers_each_barcode_with_the_name_and_price_of_the_gest()
    {
        var info = Info(_scn);
        var run = TaskMain.Run<TaskScanareCodBare>(info, CancellationToken.None);
        try
        {
            // The SCN task's listening port is the nr_salvari value chosen by FreePort; Retry
            // waits until it opens.
            var checker = await Retry(() => PriceChecker.ConnectAsync("127.0.0.1", info.NrSalvari));
            // Both name and price are checked, with the price formatted to two decimals followed
            // by LEI, e.g. 4.5 gives "4.50 LEI".
            string price(decimal p) => $"{p:F2} LEI";
            // A barcode equal to a product's cod_ext finds the product.
            Assert.Equal(["Apa minerala 0.5L", price(4.5m)], await checker.ScanAsync("5941234567890"));
            // the product's 'Cod origine' in nomen4; another nomen4 code is not a barcode
            Assert.Equal(["Apa minerala 0.5L", price(4.5m)], await checker.ScanAsync("4001234567894"));
            // 'Alt cod' belongs to id_pr 2 in nomen4, yet it finds nothing, and neither does an
            // unknown code; both get "Produs negasit" with 0.00.
            Assert.Equal(["Produs negasit", price(0)], await checker.ScanAsync("4009999999999"));
            Assert.Equal(["Produs negasit", price(0)], await checker.ScanAsync("123"));

            // a terminal that went away does not stop the next one from being served
            checker.Dispose();
            // Gives the task time to notice the closed connection before the next terminal
            // connects.
            await Task.Delay(500);
            using var next = await PriceChecker.ConnectAsync("127.0.0.1", info.NrSalvari);
            Assert.Equal(["Apa minerala 0.5L", price(4.5m)], await next.ScanAsync("5941234567890"));
        }
        finally { await StopAsync(info, run); }
    }

    [Fact]
    public async Task Scn_frames_the_answer_for_the_display_and_strips_both_barcode_framings()
    {
        var info = Info(_scn);
        var run = TaskMain.Run<TaskScanareCodBare>(info, CancellationToken.None);
        try
        {
            // A plain TcpClient, unlike PriceChecker, controls the exact bytes sent and shows the
            // raw reply.
            using var terminal = await Retry(async () => { var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, info.NrSalvari); return c; });
            var stream = terminal.GetStream();
            // Writes one raw barcode frame and reads the reply up to its ETX.
            async Task<string> Scan(string frame)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes(frame));
                return await DoorController.ReadFrameAsync(stream, TimeSpan.FromSeconds(10));
            }
            // Expected screen layout: ESC B0, ESC $, the name, ESC B1, ESC .8, the price with LEI,
            // then ETX.
            string answer(string text, decimal p) => $"{ESC}B0{ESC}${text}{ESC}B1{ESC}.8{p:F2} LEI{ETX}";
            // The three scans wrap the barcode three ways: "FF" before and CR after, one stray
            // character on each side, and STX/ETX. All three find their product.
            Assert.Equal(answer("Apa minerala 0.5L", 4.5m), await Scan("FF5941234567890\r"));
            // names go on lines of 21 characters, three at most
            Assert.Equal(answer("Ciocolata neagra cu a\rlune de padure si sta\rfide 100g", 12.99m), await Scan("x5940000000011y"));
            // This name is longer than 63 characters, so the third line ends at its 21st character
            // ("oua lingurite de argi") and the rest is dropped.
            Assert.Equal(answer("Set cadou: cana ceram\rica pictata manual, d\roua lingurite de argi", 149m), await Scan(STX + "5940000000028" + ETX));
        }
        finally { await StopAsync(info, run); }
    }

    [Fact]
    public async Task Scheduler_starts_one_listener_per_task_and_closes_it_while_the_task_is_disabled()
    {
        var info = Info(_scn);
        // With MON disabled, the SCN task is the only one the manager can start.
        Sql.ExecuteNonQuery("UPDATE xecutive.dbo.tasks SET enabled = 0 WHERE id = @id", [new SqlParameter("@id", _mon)]);
        // Unlike the other tests, the manager reads the tasks from the database and starts them
        // itself.
        var manager = new TaskManager();
        await manager.StartAsync(CancellationToken.None);
        try
        {
            Assert.True(Wait(() => Listening(info.NrSalvari), l => l));
            Thread.Sleep(7000); // two more ticks
            // Exactly one "Pornire task" after the extra ticks shows a running task is not started
            // a second time.
            Assert.Single(_standIn.Messages("SCN Preturi"), m => m == "Pornire task");

            Sql.ExecuteNonQuery("UPDATE xecutive.dbo.tasks SET enabled = 0 WHERE id = @id", [new SqlParameter("@id", _scn)]);
            // Disabling the row alone makes the manager close the listener.
            Assert.False(Wait(() => Listening(info.NrSalvari), l => !l));

            Sql.ExecuteNonQuery("UPDATE xecutive.dbo.tasks SET enabled = 1 WHERE id = @id", [new SqlParameter("@id", _scn)]);
            // Enabling the row again reopens the port; Retry waits for it before scanning.
            using var checker = await Retry(() => PriceChecker.ConnectAsync("127.0.0.1", info.NrSalvari));
            Assert.Equal("Apa minerala 0.5L", (await checker.ScanAsync("5941234567890"))[0]);
        }
        finally { await manager.StopAsync(CancellationToken.None); }
        // Stopping the manager releases the SCN port.
        Assert.False(Wait(() => Listening(info.NrSalvari), l => !l));
    }
}
