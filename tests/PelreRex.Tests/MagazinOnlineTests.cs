/*
 * Checks that the online-shop task EMG, run once through TaskMain.Run, does nothing for an FTP
 * shop of company p13 when no licence is activated. Each test instance starts a pyftpdlib server
 * for user pelrerex on a free loopback port, rooted at a temporary folder whose "magazin"
 * subfolder is the shop's FTP address. It then registers the shop in p13's bk_eMag and a single
 * EMG task linked to p13. Dispose deletes the xecutive task and message rows, kills the server and
 * removes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;
using Xunit;

namespace PelreRex.Tests;

/// <summary>
/// EMG (TaskMagazinOnline) through TaskMain.Run, as the scheduler runs it, for a shop of company p13 on an FTP
/// server (Debian's pyftpdlib, on a free port, user pelrerex). Shops over FTP need an activated licence
/// (xecutive.dbo.codact), which is not made here.
/// </summary>
[Collection("PelreRex")]
public sealed class MagazinOnlineTests : IDisposable
{
    const string Soc = "p13";
    readonly string _dir = Directory.CreateTempSubdirectory("pelrerex-emg-").FullName, _magazin;
    readonly Process _ftp;
    readonly StandIn _standIn;
    readonly int _task;

    public MagazinOnlineTests(StandIn standIn)
    {
        _standIn = standIn;
        // Port 0 lets the OS choose a free port, which is released right away for the FTP server
        // to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        _magazin = Directory.CreateDirectory(Path.Combine(_dir, "magazin")).FullName;
        // exec makes the server replace bash, so Kill and WaitForExit act on the server itself. -w
        // grants write access, and stderr goes to ftp.log in the served folder.
        _ftp = Process.Start("bash", ["-c", $"exec /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p {port} -d '{_dir}' -u pelrerex -P parola123 -w 2>'{_dir}/ftp.log'"]);
        // Waits up to about 10 s, 100 ms at a time, for the server to listen; the test goes on
        // even if it never does.
        for (int i = 0; i < 100 && !System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port); i++) Thread.Sleep(100);
        standIn.Exec($"IF DB_ID('{Soc}') IS NULL CREATE DATABASE {Soc}\nGO\nUSE {Soc}\nGO\n"
            + StandIn.Societate("13_dosare_emag.sql") + $@"
GO
DELETE FROM dbo.bk_eMag
DELETE FROM dbo.bk_eMag_comenzi
INSERT INTO dbo.bk_eMag (denumire, tip, ftp_tip, ftp_adresa, ftp_utilizator, ftp_parola) VALUES ('Magazin', 1, 0, 'ftp://127.0.0.1:{port}/magazin/', 'pelrerex', 'parola123')
USE xecutive
IF NOT EXISTS (SELECT 1 FROM dbo.societati WHERE denumire = '{Soc}') INSERT INTO dbo.societati (denumire) VALUES ('{Soc}')
UPDATE dbo.societati SET updating = 0, versiune = 1 WHERE denumire = '{Soc}'
DELETE FROM dbo.tasks
DELETE FROM dbo.tasks_societati
DELETE FROM dbo.mesaje
INSERT INTO dbo.tasks (name, type) VALUES ('Comenzi magazin', 'EMG')
INSERT INTO dbo.tasks_societati (id_task, id_soc) SELECT t.id, s.id FROM dbo.tasks t, dbo.societati s WHERE s.denumire = '{Soc}'");
        // The only task row left after the deletes above.
        _task = Sql.ExecuteScalar<int>("SELECT id FROM xecutive.dbo.tasks WHERE type = 'EMG'");
    }

    public void Dispose()
    {
        Sql.ExecuteNonQuery("DELETE FROM xecutive.dbo.tasks; DELETE FROM xecutive.dbo.tasks_societati; DELETE FROM xecutive.dbo.mesaje");
        _ftp.Kill();
        _ftp.WaitForExit();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Emg_processes_no_ftp_shop_without_an_activated_licence()
    {
        // An order file in the shop folder that the task could fetch if it processed the shop.
        File.WriteAllText(Path.Combine(_magazin, "site_comcli_7.xml"), "<comanda id=\"7\"/>");

        var info = new TaskInfo(Sql.ExecuteQuery(@"SELECT data_referinta = last_run_date, cronos_expr, schedule_id, type, id, uid, name, dir_salvari, nr_salvari,
            nr_zile, login, parola, inchide_calc, mentenanta_bd, timeout, enabled, replicare_email, nivel_log, id_leg, status, start_datetime, end_datetime,
            schedule_name, mail_usr FROM xecutive.dbo.tasks_view WHERE id = @id", [new SqlParameter("@id", _task)]).Rows[0]) { StartTime = DateTime.Now };
        // Awaited to completion: EMG ends on its own after one pass.
        await TaskMain.Run<TaskMagazinOnline>(info, CancellationToken.None);

        // the shop is found, then nothing is fetched, imported, answered or queued for it
        Assert.Contains("Am gasit 1 magazine in societatea \"P13\"", _standIn.Messages("EMG Comenzi magazin"));
        Assert.Empty(Sql.ExecuteQuery($"SELECT fisier FROM {Soc}.dbo.bk_eMag_comenzi").Rows);
        Assert.Null(Sql.ExecuteScalar<DateTime?>($"SELECT data_export_ok FROM {Soc}.dbo.bk_eMag"));
        Assert.Equal(0, Sql.ExecuteScalar<int>("SELECT COUNT(*) FROM xecutive.dbo.mesaje"));
        // The order file is still on the server and is the only file there.
        Assert.Equal(["site_comcli_7.xml"], Directory.GetFiles(_magazin).Select(Path.GetFileName));
    }
}
