using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace com.cydalix.pinsafe
{
    /// <summary>
    /// Process-wide buffered logger: callers queue messages under messageLock, a one-second timer
    /// appends them to the file, and an hourly timer renames the file to a dated backup once per
    /// day.
    /// </summary>
    public class Debug : IDisposable
    {
        private const string DEFAULT_LOG_FILE_NAME = "\\PINsafeOWAFilter.log";
        private const string BACKUP_LOG_FILE_NAME = "\\PINsafeOWAFilter-{0}.log";

        private readonly object messageLock = new object();
        private readonly object fileLock = new object();

        private static Debug instance;
        private LogWriter writer;
        private Timer timer;
        private Timer rolloverTimer;
        private List<Message> messages;
        private bool verbose;

        /// <summary>
        /// Initializes the logger.
        /// </summary>
        /// <param name="enable">Indicates whether to use the logger</param>
        /// <param name="verbose">If logging is enabled, indicates whether to print extra debug messages</param>
        /// <param name="location">Log file location</param>
        public static void Initialize(bool enable = false, bool verbose = false, string location = "")
        {
            // Disabling writes what is queued, stops the timers and drops the instance, so no
            // log file is touched while logging is off.
            if (!enable)
            {
                instance?.writer.WriteMessages(null);
                instance?.timer.Dispose();
                instance?.rolloverTimer.Dispose();
                instance = null;
                return;
            }

            if (instance == null)
            {
                instance = new Debug();
            }

            // Re-initializing an existing instance replaces its message list, so queued but
            // unwritten messages are lost.
            instance.InitInstance(string.IsNullOrEmpty(location) ? GetDefaultLogFile() : location, verbose);
        }

        public static bool Enabled
        {
            get
            {
                return instance != null;
            }
        }

        public static bool Verbose { get { return instance?.verbose ?? false; } }
        public static string Location
        {
            get
            {
                if (instance != null)
                {
                    return instance.LogLocation;
                }
                return GetDefaultLogFile();
            }
        }

        private static string BackupFile
        {
            get { return SwivelSettings.DataFolder + string.Format(BACKUP_LOG_FILE_NAME, DateTime.Today.ToString("yyyyMMdd")); }
        }

        public static string GetDefaultLogFile()
        {
            return SwivelSettings.DataFolder + DEFAULT_LOG_FILE_NAME;
        }

        private void InitInstance(string location, bool extra)
        {
            lock (messageLock)
            {
                messages = new List<Message>();
            }
            LogLocation = location;

            var logFileDir = Path.GetDirectoryName(location);
            if (logFileDir != null)
            {
                Directory.CreateDirectory(logFileDir);
            }
            verbose = extra;
            // The timers of an earlier initialisation would go on writing to the old location.
            timer?.Dispose();
            rolloverTimer?.Dispose();
            writer = new LogWriter(this, location);
            timer = new Timer(writer.WriteMessages, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            // Due time zero runs the rollover check at once, so a log left from an earlier day is
            // archived at startup.
            rolloverTimer = new Timer(CheckRollover, null, TimeSpan.Zero, TimeSpan.FromHours(1));
        }

        private DateTime lastBackup = DateTime.MinValue;
        private void CheckRollover(object state)
        {
            DateTime today = DateTime.Today;
            // lastBackup starts at MinValue, so the first check after start always tries a
            // rollover.
            if (lastBackup < today)
            {
                string backupFile = BackupFile;
                // A backup already dated today is never overwritten; the current log keeps growing
                // instead.
                // fileLock keeps the rename from happening while LogWriter has the file open for
                // appending, and two checks of a re-initialised logger from both renaming it.
                lock (fileLock)
                {
                    if (!File.Exists(backupFile) && File.Exists(LogLocation))
                    {
                        File.Move(LogLocation, backupFile);
                    }
                }
                lastBackup = today;
            }
        }

        public string LogLocation { get; private set; }

        /// <summary>
        /// Writes a line to the log for the logger.
        /// </summary>
        /// <param name="message">The text to log</param>
        public static void WriteLine(string message)
        {
            instance?.WriteLineInstance(message);
        }

        /// <summary>
        /// Writes a line to the log for the logger if debug logging is enabled.
        /// </summary>
        /// <param name="message">The text to log</param>
        public static void WriteDebug(string message)
        {
            instance?.WriteLineDebug(message);
        }

        /// <summary>
        /// Swaps in a new list rather than copying, so the caller owns the returned list and later
        /// AddMessage calls go to the fresh one.
        /// </summary>
        public List<Message> GetMessages()
        {
            lock (messageLock)
            {
                List<Message> output = messages;
                messages = new List<Message>();
                return output;
            }
        }

        private void AddMessage(Message message)
        {
            lock (messageLock)
            {
                messages.Add(message);
            }
        }

        private void WriteLineInstance(string message)
        {
            AddMessage(new Message(DateTime.Now, message));
        }

        private void WriteLineDebug(string message)
        {
            if (verbose)
            {
                WriteLineInstance(message);
            }
        }

        /// <summary>
        /// Stops the write timer and the rollover timer.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
            rolloverTimer.Dispose();
        }

        private class LogWriter
        {
            private readonly string logFile;
            private readonly Debug logger;
            private bool writing = false;

            public LogWriter(Debug logger, string file)
            {
                this.logger = logger;
                this.logFile = file;
            }

            public void WriteMessages(object dummy)
            {
                // Skips a tick if the previous write is still running, so the timer callbacks do
                // not pile up on fileLock.
                if (writing)
                {
                    return;
                }
                writing = true;

                lock (logger.fileLock)
                {
                    // Messages are taken inside fileLock, so they are removed from the queue only
                    // when this writer may open the file.
                    List<Message> messages = logger.GetMessages();
                    try
                    {
                        using (StreamWriter writer = new StreamWriter(logFile, true))
                        {
                            foreach (Message message in messages)
                            {
                                // The "s" format gives a sortable local time such as
                                // 2024-01-31T14:05:09, with no time zone.
                                string iso8601 = message.Timestamp.ToString("s");
                                writer.WriteLine(iso8601 + "\t" + message.MessageText);
                            }
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        writing = false;
                    }

                }
            }
        }

        public class Message
        {
            public string MessageText { get; }
            public DateTime Timestamp { get; }

            public Message(DateTime time, string text)
            {
                Timestamp = time;
                MessageText = text;
            }
        }
    }
}
