using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace WELRORA.UtilsManaged
{
    public static partial class Utils
    {
        #region logging

        /// <summary>
        /// Name of the trace listener that writes the log file, so a switch replaces only it.
        /// </summary>
        const string LogListenerName = "UtilsManagedLogFile";

        /// <summary>
        /// Log files in the log folder whose last write is older than this are removed.
        /// </summary>
        static readonly TimeSpan LogFileRetention = TimeSpan.FromDays(30);

        static readonly TimeSpan DefaultLogMaintenanceInterval = TimeSpan.FromMinutes(15);

        static readonly object logSync = new object();
        static string logDirectory;
        static TimeSpan logMaintenanceInterval = DefaultLogMaintenanceInterval;
        static string currentLogFile;
        static Timer logMaintenanceTimer;

        public static string Timestamp
        {
            get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", CultureInfo.InvariantCulture); }
        }

        public static void DisplayHeader(string header)
        {
            Trace.WriteLine(Timestamp + "==== " + header + " ====");
        }

        public static string GetFunctionCallDescription(object sender, string methodName)
        {
            return (sender == null ? "" : sender.GetType().Name + ".") + methodName;
        }

        public static void LogFunctionCall(object sender, string methodName)
        {
            Trace.WriteLine(Timestamp + GetFunctionCallDescription(sender, methodName));
        }

        /// <summary>
        /// Program, version, start time and surroundings, for the head of a log file.
        /// </summary>
        public static string ProgramInfo
        {
            get
            {
                Assembly program = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                AssemblyName name = program.GetName();
                Process process = Process.GetCurrentProcess();
                return string.Format(CultureInfo.InvariantCulture,
                    "{0} {1}, started {2:yyyy-MM-dd HH:mm:ss}, process {3}, machine {4}, user {5}, {6}, CLR {7}, {8}",
                    name.Name, name.Version, process.StartTime, process.Id, Environment.MachineName, Environment.UserName,
                    Environment.OSVersion, Environment.Version, Environment.Is64BitProcess ? "64 bit" : "32 bit");
            }
        }

        /// <summary>
        /// Logs to the default folder again: the folder and interval of the last
        /// SetupLoggingWithCleaning(string, TimeSpan) call, otherwise DefaultDirForLogData and 15 minutes.
        /// </summary>
        public static void SetupLoggingWithCleaning()
        {
            string dir;
            TimeSpan interval;
            lock (logSync)
            {
                dir = logDirectory ?? DefaultDirForLogData;
                interval = logMaintenanceInterval;
            }
            SetupLoggingWithCleaning(dir, interval);
        }

        /// <summary>
        /// Traces into a new log file in logDir, named after the program and the start time, and
        /// removes log files older than 30 days from that folder. Every interval the trace is
        /// flushed and old log files are removed again.
        /// </summary>
        public static void SetupLoggingWithCleaning(string logDir, TimeSpan interval)
        {
            Directory.CreateDirectory(logDir);
            RemoveOldLogFiles(logDir);
            string file = Path.Combine(logDir, string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyy-MM-dd_HH-mm-ss}.log",
                mkValidFileName(ProgramName), DateTime.Now));
            lock (logSync)
            {
                logDirectory = logDir;
                logMaintenanceInterval = interval;
                logMaintenanceTimer?.Dispose();
                logMaintenanceTimer = new Timer(state => MaintainLogging(), null, interval, interval);
            }
            InitLoggingSwitchLogfile(file, true);
            Trace.WriteLine(ProgramInfo);
        }

        /// <summary>
        /// Sends the trace to logFile instead of the current log file, appending or overwriting.
        /// </summary>
        public static void InitLoggingSwitchLogfile(string logFile, bool append)
        {
            lock (logSync)
            {
                // The new file is opened before the old one is closed, so a file that cannot be
                // opened leaves the current log in place; the current file itself must be closed
                // first, since it is held open.
                bool sameFile = currentLogFile != null
                    && string.Equals(Path.GetFullPath(currentLogFile), Path.GetFullPath(logFile), StringComparison.OrdinalIgnoreCase);
                if (sameFile)
                {
                    RemoveLogListener();
                }
                var listener = new TextWriterTraceListener(new StreamWriter(logFile, append), LogListenerName);
                RemoveLogListener();
                Trace.Listeners.Add(listener);
                currentLogFile = logFile;
            }
        }

        static void RemoveLogListener()
        {
            TraceListener old = Trace.Listeners[LogListenerName];
            if (old != null)
            {
                old.Flush();
                Trace.Listeners.Remove(old);
                old.Dispose();
            }
        }

        /// <summary>
        /// Opens the current log file in the program the shell associates with it.
        /// </summary>
        public static void ViewLogfile()
        {
            Trace.Flush();
            string file;
            lock (logSync)
            {
                file = currentLogFile;
            }
            if (file != null)
            {
                LaunchUrl(file, true);
            }
        }

        /// <summary>
        /// Opens the log folder in the shell.
        /// </summary>
        public static void ViewAllLogfiles()
        {
            Trace.Flush();
            string dir;
            lock (logSync)
            {
                dir = logDirectory ?? DefaultDirForLogData;
            }
            LaunchUrl(dir, true);
        }

        static string ProgramName
        {
            get
            {
                Assembly program = Assembly.GetEntryAssembly();
                return program != null ? program.GetName().Name : Process.GetCurrentProcess().ProcessName;
            }
        }

        static void MaintainLogging()
        {
            // Runs on a timer thread, where an escaping exception would end the process.
            try
            {
                Trace.Flush();
                string dir;
                lock (logSync)
                {
                    dir = logDirectory;
                }
                if (dir != null && Directory.Exists(dir))
                {
                    RemoveOldLogFiles(dir);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(Timestamp + DescribeExpectedException(ex));
            }
        }

        static void RemoveOldLogFiles(string logDir)
        {
            DateTime limit = DateTime.Now - LogFileRetention;
            foreach (string file in Directory.GetFiles(logDir, "*.log"))
            {
                if (File.GetLastWriteTime(file) < limit)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Trace.WriteLine(Timestamp + DescribeExpectedException(ex));
                    }
                }
            }
        }

        #endregion
    }
}
