/*
 * Abstract logging contract that concrete loggers implement for plain text, caller-tagged
 * messages, exceptions and elapsed-time entries.
 */
using System.Runtime.CompilerServices;

namespace Selvera.Destiny.Device.Logging
{
    public abstract class Logger
    {
        public abstract void Text(string message);
        /// <summary>
        /// The compiler supplies the calling member's name when caller is omitted.
        /// </summary>
        public abstract void Log(string message, [CallerMemberName]string caller = "");
        public abstract void Log(System.Exception ex);
        public abstract void LogWithRelativeTime(string message);
    }
}
