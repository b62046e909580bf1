using LoggerrStandard;

// 001: writes lines and an exception chain with size mode 4 (roll over to _N files) into a
// folder, removing only its own Example_*.log files of an earlier run, then prints them.
static class LoggerExample
{
    public static void Run(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "logger-example");
        if (Directory.Exists(folder))
            foreach (var old in Directory.GetFiles(folder, "Example_*.log")) File.Delete(old);

        // 0.001 MB: a new file every kilobyte or so.
        var logger = new LoggerClass("Example", 30, 0.001, 4) { LogUrl = folder, LogToConsole = false };
        Directory.CreateDirectory(folder);

        for (int i = 1; i <= 12; i++)
            logger.StringLogger($"line {i}: the quick brown fox jumps over the lazy dog");
        try
        {
            try { throw new InvalidOperationException("innermost"); }
            catch (Exception inner) { throw new ApplicationException("outer", new IOException("middle", inner)); }
        }
        catch (Exception ex) { logger.ExceptionLogger("while reading the example", ex); }

        Console.WriteLine("current file: " + logger.GetActualLogFileName());
        foreach (var file in Directory.GetFiles(folder, "Example_*.log").OrderBy(f => f.Length).ThenBy(f => f))
        {
            Console.WriteLine($"== {Path.GetFileName(file)} ({new FileInfo(file).Length} bytes)");
            Console.WriteLine(File.ReadAllText(file));
        }
    }
}
