/*
 * Appends log entries to a text file in a fixed directory, named from the local time at which the
 * logger was created. Every method takes one lock, opens the file for append, writes, and closes
 * it again. Entries from threads that share an instance therefore never interleave, and none stay
 * buffered between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Selvera.Destiny.Device.Logging
{
    public class TextFileLogger : Logger
    {
        private readonly string _logPath;
        private readonly string _configPath = "C:\\DestinyDevice\\Logs";
        /// <summary>
        /// Shared by all four write methods, so only one of them appends to the file at a time.
        /// </summary>
        private readonly object _logLock = new object();
        /// <summary>
        /// Started when the logger is created; LogWithRelativeTime reports milliseconds since then.
        /// </summary>
        private readonly Stopwatch _stopWatch = Stopwatch.StartNew();

        public TextFileLogger()
        {
            // Each field is padded to two digits, so month 3 becomes 03; the year keeps all of its
            // digits.
            _logPath = Path.Combine(_configPath,
                string.Format("dcf_{0:D2}{1:D2}{2:D2}-{3:D2}{4:D2}.txt", DateTime.Now.Year, DateTime.Now.Month,
                    DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute));

            var logpathName = Path.GetDirectoryName(_logPath);

            // FileMode.Append creates a missing file but not its folder, hence this check.
            if (!Directory.Exists(logpathName))
                Directory.CreateDirectory(logpathName);
        }

        public override void Log(string message, string caller = "")
        {
            lock (_logLock)
            {
                using (var fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write))
                {
                    using (var sw = new StreamWriter(fs))
                    {
                        // An empty message yields a bare blank line, without caller or timestamp.
                        if (message == "")
                            sw.WriteLine();
                        else
                            sw.WriteLine(string.Concat(caller, " ", DateTime.Now, ": ", message));
                    }
                }
            }
        }

        public override void Log(Exception ex)
        {
            lock (_logLock)
            {
                using (var fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write))
                {
                    using (var sw = new StreamWriter(fs))
                    {
                        // The blank line separates the exception text, which may span several
                        // lines, from the entries before it.
                        sw.WriteLine();
                        sw.WriteLine("{0}: {1}", DateTime.Now, ex.ToString());
                    }
                }
            }
        }

        public override void Text(string message)
        {
            lock (_logLock)
            {
                using (var fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write))
                {
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(message);
                    }
                }
            }
        }

        public override void LogWithRelativeTime(string message)
        {
            lock (_logLock)
            {
                using (var fs = new FileStream(_logPath, FileMode.Append, FileAccess.Write))
                {
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(string.Format("{0},{1}", _stopWatch.Elapsed.TotalMilliseconds, message));
                    }
                }
            }
        }
    }
}
