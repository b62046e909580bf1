/*
 * Exercises the file logger in its five numbered modes, then checks exception formatting and the
 * purge of older files. Each test instance gets a fresh temporary folder, and the Logger helper
 * points LogUrl at it. By default the helper also sets a size of 0.001 megabytes, so forty lines
 * of about sixty characters overflow a file several times. Expected file names have the form
 * application_yyyyMMdd_counter.log. The folder and everything in it are deleted when xUnit
 * disposes the class.
 */
using LoggerrStandard;
using Xunit;

public class LoggerClassTests : IDisposable
{
    /// <summary>
    /// The N-format GUID makes the folder unique to each instance, and xUnit builds one instance
    /// per test, so no two tests share log files.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "loggerr-" + Guid.NewGuid().ToString("N"));

    public LoggerClassTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The second constructor argument is fixed at 30. The purge test's 40-day and 2-day files sit
    /// on either side of that value. With the default size, 0.001 × 1048576 gives about 1048 bytes,
    /// which is the bound the trim test checks.
    /// </summary>
    LoggerClass Logger(string app, int mode, int maxFiles = 1, double megabytes = 0.001) =>
        new LoggerClass(app, 30, megabytes, mode, maxFiles) { LogUrl = _dir };

    /// <summary>
    /// Local date as yyyyMMdd, which is the middle part of every expected file name.
    /// </summary>
    static string Today => DateTime.Now.ToString("yyyyMMdd");
    /// <summary>
    /// Only file names, sorted, so whole arrays can be compared with Assert.Equal.
    /// </summary>
    string[] Files() => Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(f => f).ToArray()!;

    static void Lines(LoggerClass logger, int count)
    {
        for (int i = 1; i <= count; i++)
            logger.StringLogger($"line {i:D3} ..................................................");
    }

    [Fact]
    public void Append_mode_keeps_every_line_in_todays_file_in_the_log_folder()
    {
        // Mode 1 appends. Even with 40 lines over the tiny size, a single file for today must hold
        // every line. GetActualLogFileName must return its full path inside LogUrl.
        var logger = Logger("App1", 1);
        Lines(logger, 40);
        Assert.Equal(new[] { $"App1_{Today}_1.log" }, Files());
        Assert.Equal(Path.Combine(_dir, $"App1_{Today}_1.log"), logger.GetActualLogFileName());
        Assert.Equal(40, File.ReadAllLines(logger.GetActualLogFileName()).Length);
        Assert.Contains("line 040", logger.Load());
    }

    [Fact]
    public void Trim_mode_drops_the_oldest_lines_to_stay_under_the_size()
    {
        var logger = Logger("App2", 2);
        Lines(logger, 40);
        var file = logger.GetActualLogFileName();
        Assert.True(new FileInfo(file).Length <= 1048);
        var text = File.ReadAllText(file);
        Assert.DoesNotContain("line 001", text);
        Assert.Contains("line 040", text);
    }

    [Fact]
    public void Stop_mode_drops_messages_once_the_file_reaches_the_size()
    {
        // Mode 3 stops writing once the size is reached. The first line stays, the last never
        // arrives, and no second file is opened.
        var logger = Logger("App3", 3);
        Lines(logger, 40);
        var text = File.ReadAllText(logger.GetActualLogFileName());
        Assert.Single(Files());
        Assert.Contains("line 001", text);
        Assert.DoesNotContain("line 040", text);
    }

    [Fact]
    public void Roll_over_mode_opens_numbered_files_without_bound()
    {
        var logger = Logger("App4", 4);
        Lines(logger, 40);
        var files = Files();
        // About 60 bytes a line times 40 lines is roughly 2.4 KB, which needs at least three files
        // of about 1 KB. That is why counter 3 must exist, with the first line in counter 1 and
        // the last in the current file.
        Assert.True(files.Length >= 3);
        Assert.Contains($"App4_{Today}_3.log", files);
        Assert.Contains("line 001", File.ReadAllText(Path.Combine(_dir, $"App4_{Today}_1.log")));
        Assert.Contains("line 040", File.ReadAllText(logger.GetActualLogFileName()));
    }

    [Fact]
    public void Cycle_mode_reuses_MaxFileCounter_files_and_empties_the_reused_one()
    {
        var logger = Logger("App5", 5, maxFiles: 2);
        Lines(logger, 60);
        Assert.Equal(new[] { $"App5_{Today}_1.log", $"App5_{Today}_2.log" }, Files());
        var all = string.Concat(Files().Select(f => File.ReadAllText(Path.Combine(_dir, f))));
        Assert.DoesNotContain("line 001", all);
        Assert.Contains("line 060", all);
    }

    [Fact]
    public void Exception_chain_is_written_with_numbered_inner_levels_and_echoed_to_OnLog()
    {
        // 1 MB here, so the whole exception text lands in one file and no mode limit interferes.
        var logger = Logger("App6", 1, megabytes: 1);
        var echoed = new List<string>();
        logger.OnLog = echoed.Add;
        var ex = new ApplicationException("outer", new IOException("middle", new InvalidOperationException("inner")));

        logger.ExceptionLogger("reading", ex);

        // Three nested exceptions give four echoed chunks: the comment, the outer exception, then
        // inner levels 1 and 2, each with a numbered header. Every chunk ends in a newline, but
        // only the deepest one carries the triple line break. The file text must equal the chunks
        // joined together, so OnLog receives exactly what is written.
        Assert.Equal(4, echoed.Count);
        Assert.All(echoed, e => Assert.EndsWith(Environment.NewLine, e));
        Assert.Contains("ExceptionComment: reading", echoed[0]);
        Assert.Contains("Type: System.ApplicationException", echoed[1]);
        Assert.Contains("Message: outer", echoed[1]);
        Assert.Contains("Inner exception level 1", echoed[2]);
        Assert.Contains("Message: middle", echoed[2]);
        Assert.Contains("Inner exception level 2", echoed[3]);
        Assert.Contains("Message: inner", echoed[3]);
        Assert.DoesNotContain("\n\n\n", echoed[2]);
        Assert.Contains("\n\n\n", echoed[3]);
        Assert.Equal(string.Concat(echoed), File.ReadAllText(logger.GetActualLogFileName()));
    }

    [Fact]
    public void Old_files_of_the_application_are_purged_when_a_new_day_starts()
    {
        // Creates an App7 file from 40 days ago, an App7 file from 2 days ago and an old file of
        // another application. Only the old App7 file may vanish when today's first line is
        // written, so purging depends on both the application name and the age.
        string old = DateTime.Now.AddDays(-40).ToString("yyyyMMdd");
        string recent = DateTime.Now.AddDays(-2).ToString("yyyyMMdd");
        foreach (var name in new[] { $"App7_{old}_1.log", $"App7_{recent}_1.log", $"Other_{old}_1.log" })
            File.WriteAllText(Path.Combine(_dir, name), "x");

        Logger("App7", 1).StringLogger("first line of the day");

        // Order() on the expected names matches the sorted listing that Files() returns.
        Assert.Equal(new[] { $"App7_{Today}_1.log", $"App7_{recent}_1.log", $"Other_{old}_1.log" }.Order(), Files());
    }
}
