using System;
namespace Brivonix.Utils {
    /// <summary>
    /// One entry of the log: its text and when it was made.
    /// </summary>
    public interface LogItem {
        string Message { get; }
        DateTime TimeStamp { get; }
    }
    /// <summary>
    /// An output for log items; register it with Log.AddLogger.
    /// </summary>
    public interface ILogger {
        void Add(LogItem item);
    }
}
