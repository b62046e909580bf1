/*
 * Writes timestamped text entries to per-day log files in a "log" folder beside the assembly, and
 * can also echo them to the console and pass them to the OnLog callback. Exception, comment and
 * plain-string entry points all go through Add. Add holds a lock, starts a new file name when the
 * date changes, prunes old files and applies one of five size policies chosen by Mode. The public
 * constructor must run first: it sets the folder, creates it and computes the initial file name.
 * File errors in Add and in pruning are swallowed, so a failed write just drops that entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;


namespace LoggerrStandard
{
    public class LoggerClass   //  version _STANDARD
    {
        /// <summary>
        /// Invoked from Add only after the file step finishes without throwing, with the
        /// timestamped text plus a newline. It is not called when LogUrl is empty or a write
        /// throws.
        /// </summary>
        public Action<string> OnLog;

        public void ExceptionLogger(Exception ex)
        {
            string s = String.Format(" \r\n\tType: {0} \r\n\tMessage: {1} \r\n{2}", ex.GetType(), ex.Message, ex.StackTrace);
            // The three trailing newlines mark the end of an exception chain, so they go on
            // whichever level has no inner exception.
            if (ex.InnerException == null) s = s + "\n\n\n";
            Add(s);

            if (ex.InnerException != null)
            {
                InnerExceptionLogger(ex.InnerException, 1);
            }

        }

        public void ExceptionLogger(string comment, Exception ex)
        {
            // The comment becomes its own timestamped entry, written just before the exception
            // entry.
            Add(" \r\n\tExceptionComment: " + comment);
            ExceptionLogger(ex);

        }

        void InnerExceptionLogger(Exception ex, int lvl)
        {
            string s = String.Format("Inner exception level {0} \r\n\tType: {1} \r\n\tMessage: {2} \r\n{3}", lvl.ToString(), ex.GetType(), ex.Message, ex.StackTrace);
            if (ex.InnerException == null)
                s = s + "\n\n\n";
            Add(s);
            if (ex.InnerException != null)
            {
                // Each nested level is numbered one deeper: the first inner exception is 1, its
                // inner exception 2, and so on down the chain.
                InnerExceptionLogger(ex.InnerException, ++lvl);
            }
        }

        public void StringLogger(string s)
        {
            Add(" " + s + " ");
        }

        public bool LogToConsole { get; set; }
        public string LogUrl = @"LOG/";
        public int LogDaysToLive = 30;
        /// <summary>
        /// This default is 10 * 1024 * 1024 bytes, the same as the constructor default of 10
        /// megabytes.
        /// </summary>
        private long MaxFileSize = 10485760;

        private string AppName = "XXX"; //app
        /// <summary>
        /// Selects the branch of the switch in Add. A value outside 1 to 5 writes nothing to the
        /// file, but OnLog still fires.
        /// </summary>
        private int Mode = 1; //queue
        private int FileCounter = 1;
        /// <summary>
        /// Ring size for mode 5. With 0, the modulo in Add throws and the catch drops the entry.
        /// </summary>
        private int MaxFileCounter = 1;
        private string logFileName = "";
        private readonly object locker = new object();
        //--------------------------------------------------------------
        private LoggerClass()
        {

            LogToConsole = false;

        }
        //--------------------------------------------------------------
        public LoggerClass(string _AppName, int _LogDaysToLive = 30, double _MaxFileSize = 10, int _Mode = 1, int _MaxFileCounter = 1)
        {
            AppName = _AppName;
            MaxFileCounter = _MaxFileCounter;

            // Replaces the default LogUrl, so files go into a "log" subfolder next to the
            // assembly.
            LogUrl = Path.GetDirectoryName(typeof(LoggerClass).Assembly.Location) + @"/log";

            LogDaysToLive = _LogDaysToLive;
            // The argument is in megabytes. For example, 2.5 gives (long)(2.5 * 1048576) = 2621440
            // bytes.
            MaxFileSize =(long)( _MaxFileSize * 1024 * 1024);
            Mode = _Mode;

            if (!Directory.Exists(LogUrl))
                Directory.CreateDirectory(LogUrl);
            try {
                // Pruning runs here only when today's first file does not exist yet. Errors are
                // ignored, so construction still succeeds.
                logFileName = GetLogFileName(FileCounter);
                if (!File.Exists(logFileName))
                    deleteOldLogs(LogUrl, LogDaysToLive);
            }
            catch { }
        }
        //----------------------------------------------------------------
        void Add(string message)
        {
            lock (locker)
            {
                DateTime dt = DateTime.Now;
                // Each entry is prefixed with the local time in year.month.day
                // hour:minute:second.millisecond form, followed by " : ".
                string s = dt.ToString("yyyy.MM.dd HH:mm:ss.fff") + " : ";
                if (LogToConsole) Console.WriteLine(s + message);

                if (LogUrl != "")
                    try
                    {
                        // The expected name carries today's date. A mismatch means the day has
                        // rolled over since the last write, so the counter restarts at 1 and old
                        // files are pruned.
                        if (logFileName != GetLogFileName(FileCounter))  //new day
                        {                                               
                            FileCounter = 1;
                            logFileName = GetLogFileName(FileCounter);
                            deleteOldLogs(LogUrl, LogDaysToLive);
                        }
                        bool fitsMaxSize = false;

                        switch (Mode)
                        {
                            case 1:  //queue
                                File.AppendAllText(logFileName, s + message + Environment.NewLine);
                                break;
                            case 2: //queueMB
                                File.AppendAllText(logFileName, s + message + Environment.NewLine);
                                // After appending, the oldest ten lines are removed repeatedly
                                // until the file is at or under MaxFileSize. Each pass rewrites
                                // the whole file.
                                while (!fitsMaxSize)
                                {
                                    FileInfo fileInfo = new FileInfo(logFileName);
                                    if (fileInfo.Length > MaxFileSize)
                                        DeleteFromTheBeginning(logFileName);
                                    else
                                        fitsMaxSize = true;
                                }
                                break;
                            case 3: //stop by maxFileSize
                                // The size is checked before writing, so the file can pass the
                                // limit by one entry. After that, entries are discarded until a
                                // new day starts a new file.
                                if (File.Exists(logFileName))
                                {
                                    FileInfo fileInfo = new FileInfo(logFileName);
                                    if (fileInfo.Length < MaxFileSize)
                                        File.AppendAllText(logFileName, s + message + Environment.NewLine);
                                }
                                else
                                {
                                    File.AppendAllText(logFileName, s + message + Environment.NewLine);

                                }
                                break;
                            case 4: //multi by maxFileSize
                                if (File.Exists(logFileName))
                                {
                                    FileInfo fileInfo = new FileInfo(logFileName);
                                    if (fileInfo.Length < MaxFileSize)
                                        File.AppendAllText(logFileName, s + message + Environment.NewLine);
                                    else
                                    {
                                        // Moves to the next numbered file, for example _1.log to
                                        // _2.log, with no upper bound on the count.
                                        logFileName = GetLogFileName(++FileCounter); //new log
                                        File.AppendAllText(logFileName, s + message + Environment.NewLine);

                                    }
                                }
                                else
                                {
                                    File.AppendAllText(logFileName, s + message + Environment.NewLine);

                                }
                                break;
                            case 5: //multi by maxFileSize with counter eg.: 12 files
                                if (File.Exists(logFileName))
                                {
                                    FileInfo fileInfo = new FileInfo(logFileName);
                                    if (fileInfo.Length < MaxFileSize)
                                        File.AppendAllText(logFileName, s + message + Environment.NewLine);
                                    else
                                    {
                                        // Ring of MaxFileCounter files. With 12, counter 12 wraps
                                        // to 1 and any other value increments. With 1, 1 % 1 == 0,
                                        // so the same file is reused.
                                        if (FileCounter % MaxFileCounter == 0)
                                            FileCounter = 1;
                                        else
                                            FileCounter++;

                                        logFileName = GetLogFileName(FileCounter);
                                        // The slot being reused is deleted first, so it restarts
                                        // empty instead of staying over the limit.
                                        if (File.Exists(logFileName))
                                            File.Delete(logFileName);
                                        File.AppendAllText(logFileName, s + message + Environment.NewLine);

                                    }
                                }
                                else
                                {
                                    File.AppendAllText(logFileName, s + message + Environment.NewLine);

                                }
                                break;
                                
                        }
                        OnLog?.Invoke(s + message + Environment.NewLine);



                    }
                    catch (Exception)
                    {
                        // The console line has already been written; only the file write and OnLog
                        // are lost.
                        return;
                    }
            }
        }
        //-----------------------------------------------------------------------------
        private void DeleteFromTheBeginning(string Loggerfile)
        {
            string[] list = File.ReadAllLines(Loggerfile);
            // Skipping ten lines can cut a multi-line entry, such as an exception's stack trace,
            // in the middle.
            File.WriteAllLines(Loggerfile, list.Skip(10).ToArray());
        }
        //----------------------------------------------------------------
        private void AddError(Exception ex)
        {
            // The same thread takes the lock again inside Add. Monitor locks are re-entrant, so
            // this does not deadlock.
            lock (locker)
            {
                Add("Error(" + ex.GetType().ToString() + "): " + ex.Message + "\r\n" + ex.StackTrace);
            }
        }
        //----------------------------------------------------------------
        void deleteOldLogs(string targetDirectory, int days)
        {
            try
            {
                string[] files = Directory.GetFiles(targetDirectory);
                DateTime mindate = DateTime.Now.AddDays(-days);
                foreach (var file in files)
                {
                    // For names built by GetLogFileName(int), the second-to-last underscore
                    // segment is the yyyyMMdd date.
                    string[] fn = Path.GetFileNameWithoutExtension(file).Split('_');
                    // A file in the folder whose date segment does not parse throws here. The
                    // catch then ends pruning for all remaining files.
                    DateTime dt = DateTime.ParseExact(fn[fn.Length - 2], "yyyyMMdd", CultureInfo.InvariantCulture);
                    // A file is deleted only if it is older than the cutoff and its path contains
                    // AppName.
                    if (dt < mindate && file.Contains(AppName))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception)
            {
                return;
            }

           

        }
        //---------------------------------------------------------------------
        public string GetActualLogFileName()
        {
            // Returns the name last set by the constructor or Add. It is not recomputed for the
            // current date.
            return logFileName;
        }
        //---------------------------------------------------------------------
        string GetLogFileName()
        {
            DateTime dt = DateTime.Now;
            string s = dt.ToString("yyyyMMdd");
            // Builds the same folder, AppName and date pattern as the numbered overload, without
            // the counter suffix.
            return LogUrl + @"/" + AppName + "_" + s + ".log";
        }
        //---------------------------------------------------------------------
        string GetLogFileName(int i)
        {
            DateTime dt = DateTime.Now;
            string s = dt.ToString("yyyyMMdd");
            return LogUrl + @"/" + AppName + "_" + s + "_" + i.ToString() + ".log";
        }
        //---------------------------------------------------------------------
        bool DateCheck()
        {
            // Compares the date segment of the current file name with today's date.
            string[] fn = logFileName.Split('_');
            if (DateTime.Now.ToString("yyyyMMdd") != fn[fn.Length - 2])
                return false;
            else
                return true;
        }
        //---------------------------------------------------------------------
        public string Load()
        {
            String s = "";
            try
            {

                // Reads today's file for the current FileCounter, without taking the lock. Any
                // error, such as a missing file, returns an empty string.
                using (StreamReader stream = new StreamReader(GetLogFileName(FileCounter)))
                {
                    s = stream.ReadToEnd();
                }
            }
            catch (Exception)
            {

            }
            return s;
        }
    }
}
