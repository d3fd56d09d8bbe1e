using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Selvera.Destiny.LchConversion {
    /// <summary>
    /// This class writes messages to a text log file. It can be used to instrument code and either
    /// gather data, or to diagnosis specific problems in user's systems.
    /// </summary>
    public class LogWriter {
        /// <summary>
        /// FileStream resolves this relative name against the process's current working directory.
        /// </summary>
        public const string MODULE_NAME = "LchImageConverter";
        public const string LOG_FILE = MODULE_NAME+".log";

        /// <summary>
        /// Refers to the physical location and name of the text file log.
        /// </summary>
        private static string _logFile = LOG_FILE;

        /// <summary>
        /// Gets or sets the _logFile file path.
        /// </summary>
        public static string LogFile {
            get { return LogWriter._logFile; }
            set {
                lock(typeof(LogWriter)) {
                    LogWriter._logFile = value;
                }
            }
        }

        /// <summary>
        /// Writes an exception entry to the text log file. Catches any exceptions that may
        /// occur. If an exception occurs in the file logging, it writes details
        /// about the errors to Windows® system logs.
        /// </summary>
        /// <param name="exception">Exception to be logged.</param>
        /// <param name="msg">Message written before the exception details.</param>
        public static bool? WriteToTextLogFile(Exception exception, string msg) {
            // The type-wide lock keeps entries from both overloads from interleaving in the file.
            // Monitor locks are re-entrant, so the recursive InnerException call on the same
            // thread does not block.
            lock(typeof(LogWriter)) {
                try {
                    string fileName = LogWriter._logFile;
                    // Append creates the file if it is missing and always writes at the end. It
                    // permits write access only.
                    using(FileStream fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write)) {
                        using(StreamWriter writer = new StreamWriter(fileStream)) {
                            // Writes a log entry to the text file. 
                            writer.WriteLine(msg);
                            writer.WriteLine();
                            writer.WriteLine("Source:      " + exception.Source);
                            writer.WriteLine("Error:       " + exception.Message);
                            writer.WriteLine("Method:      " + exception.TargetSite);
                            writer.WriteLine("Date:        " + DateTime.Now.ToShortDateString());
                            writer.WriteLine("Time:        " + DateTime.Now.ToLongTimeString());
                            writer.WriteLine("Computer:    " + Dns.GetHostName());
                            writer.WriteLine("Stack Trace: " + exception.StackTrace);
                            writer.WriteLine("\r\n___________________________________________________________________________________________________\r\n");
                            writer.Flush();
                        }
                    }
                    // Each inner exception becomes its own entry after the outer one, walking the
                    // whole chain. A failure there is handled inside the nested call, and this
                    // call still returns true.
                    if(exception.InnerException!=null) {
                        WriteToTextLogFile(exception.InnerException,"*****InnerException*****");
                    }
                    return true;
                }
                catch(Exception e) {
                    bool isLogged = LogWriter.WriteToSystemErrorLog(e);

                    isLogged = isLogged && LogWriter.WriteToSystemErrorLog(exception);

                    if(isLogged) return false;
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes a message entry to the text log file. Catches any exceptions that may
        /// occur. If an exception occurs in the file logging, it writes details
        /// about the errors to Windows® system logs.
        /// </summary>
        /// <param name="message">Message to be logged.</param>
        public static bool? WriteToTextLogFile(string message) {
            lock(typeof(LogWriter)) {
                try {
                    string fileName = LogWriter._logFile;
                    using(FileStream fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write)) {
                        using(StreamWriter writer = new StreamWriter(fileStream)) {
                            // Writes a log entry to the text file. 
                            writer.WriteLine("Message:     " + message);
                            writer.WriteLine("Date:        " + DateTime.Now.ToShortDateString());
                            writer.WriteLine("Time:        " + DateTime.Now.ToLongTimeString());
                            writer.WriteLine("Computer:    " + Dns.GetHostName());
                            writer.WriteLine("\r\n___________________________________________________________________________________________________\r\n");
                            writer.Flush();
                        }
                    }
                    return true;
                }
                catch(Exception e) {
                    // Returns false if the event log recorded the file failure, and null if it did
                    // not.
                    bool isLogged = LogWriter.WriteToSystemErrorLog(e);

                    if(isLogged) return false;
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes errors to the Windows® System error log.
        /// </summary>
        /// <param name="exception">Exception to be logged.</param>
        private static bool WriteToSystemErrorLog(Exception exception) {
            const string SYSTEM_ERROR_LOG = "Selvera Tools Error Log";
            try {
                // Any exception in this block, such as lacking rights to query or create the event
                // source, is swallowed and reported as false, so logging never throws.
                if(!EventLog.SourceExists(SYSTEM_ERROR_LOG)) EventLog.CreateEventSource(SYSTEM_ERROR_LOG, SYSTEM_ERROR_LOG);
                using(EventLog eventLog = new EventLog()) {
                    eventLog.Source = SYSTEM_ERROR_LOG;
                    eventLog.WriteEntry(exception.Message, EventLogEntryType.Error);
                }
                return true;
            }
            catch { return false; }
        }
    }
}
