/*
 * Log keeps a static list of ILogger sinks. The Add overloads wrap a string or an exception in a
 * timestamped item and pass it to each registered sink in the order they were added. The sinks
 * write to the console, append to a file, send to Trace, or discard the item. During static
 * initialisation Log constructs DefaultLogAdder, which registers a TraceLogger when
 * WEBSITE_SITE_NAME is set. RemoveLogger and ClearLoggers dispose sinks that implement
 * IDisposable, which is how a FileLogger's file gets closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brivonix.Utils
{
    public class StringLogItem : LogItem
    {
        private string message_;
        public string Message { get { return message_; } }
        public DateTime TimeStamp { get; private set; }

        public StringLogItem(string msg)
        {
            message_ = msg;
            // The timestamp is local time when the item is created, not when a sink writes it.
            TimeStamp = DateTime.Now;
        }
    }

    public class ExceptionLogItem : LogItem
    {
        private string message_;
        public string Message { get { return message_; } }
        public DateTime TimeStamp { get; private set; }
        
        public ExceptionLogItem(Exception e)
        {
            TimeStamp = DateTime.Now;
            // For example, new InvalidOperationException("bad") starts as
            // "System.InvalidOperationException : bad".
            message_ = e.GetType().ToString() + " : " + e.Message;

            // Flatten unwraps nested aggregates, and the full ToString of each leaf, stack trace
            // included, is appended. The return then skips the inner-exception suffix below.
            if(e is AggregateException)
            {
                foreach(var ee in (e as AggregateException).Flatten().InnerExceptions)
                {
                    message_ += Environment.NewLine + ee.ToString() + Environment.NewLine;
                }
                return;
            }
            else if(e is System.IO.FileNotFoundException)
            {
                var e2 = e as System.IO.FileNotFoundException;

                // Only the file name is added, with no stack trace, e.g. ": missing.dll".
                if(e2 != null && !string.IsNullOrEmpty(e2.FileName))
                {
                    message_ += ": " + e2.FileName;
                }
            }
            else
            {
                string ex = e.ToString();
                // e.ToString() carries the type, message and stack trace, so when it is longer it
                // replaces the short form entirely.
                if(ex.Length > message_.Length)
                {
                    message_ = ex;
                }
            }
            
            // Only the immediate inner exception's message is added, and deeper nesting is not
            // followed.
            if (e.InnerException != null)
            {
                message_ += "\n\n Inner Exception: " + e.InnerException.Message;
            }
        }
    }

    /// <summary>
    /// A log that produces output to the Console.
    /// </summary>
    public sealed class ConsoleLogger : ILogger
    {
        void ILogger.Add(LogItem item)
        {            
            Console.WriteLine(item.Message);
        }
    }

    /// <summary>
    /// A log that produces output to a file.
    /// </summary>
    public sealed class FileLogger : ILogger, IDisposable
    {
        private System.IO.StreamWriter output_;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="filename">The file to append to.</param>
        public FileLogger(string filename)
        {
            var fs = new System.IO.FileStream(filename, System.IO.FileMode.Append, System.IO.FileAccess.Write);
            output_ = new System.IO.StreamWriter(fs);
            // AutoFlush pushes each line to the file as it is written, so entries are on disk even
            // before Dispose.
            output_.AutoFlush = true;
        }

        void ILogger.Add(LogItem item)
        {
            // Each line has the timestamp with six fractional-second digits, two spaces, then the
            // message.
            output_.WriteLine(item.TimeStamp.ToString("yyyy/MM/dd HH:mm:ss.ffffff") + "  " + item.Message);
        }

        public void Dispose()
        {
            // Closing the writer also closes the FileStream it wraps.
            output_.Close();
        }
    }

    public sealed class DebugLogger : ILogger
    {
        void ILogger.Add(LogItem item)
        {
            // Don't actually log.
        }
    }

    public sealed class TraceLogger : ILogger
    {
        void ILogger.Add(LogItem item)
        {
            try
            {
                // The empty catch keeps any failure in Trace listeners from reaching the code that
                // logged.
                System.Diagnostics.Trace.TraceInformation(item.Message);
            }
            catch { }
        }
    }

    /// <summary>
    /// A class that simply exists so that the Log constructor can be run automatically at a convenient time.
    /// </summary>
    internal class DefaultLogAdder
    {
        public DefaultLogAdder()
        {
            // If WEBSITE_SITE_NAME is not null, we're probably on an Azure website
            if(!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")))
            {
                Log.AddLogger(new TraceLogger());
            }
        }
    }

    /// <summary>
    /// Logger interface for classes to log items to. Implement and call Log.AddLogger to enable something to get log items.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// This list is also the lock object, and it must be initialised before dbgLogger_ because
        /// static initialisers run in textual order.
        /// </summary>
        private static List<ILogger> loggers_ = new List<ILogger>();
        /// <summary>
        /// The field exists only so that DefaultLogAdder's constructor runs during Log's static
        /// initialisation.
        /// </summary>
        private static DefaultLogAdder dbgLogger_ = new DefaultLogAdder();

        /// <summary>
        /// Add a logger that receives log items.
        /// </summary>
        /// <param name="l">The logger to add.</param>
        public static void AddLogger(ILogger l)
        {
            lock (loggers_)
            {
                // Only one DebugLogger is kept. Any other logger, even the same instance added
                // twice, is added again and receives each item twice.
                if (l is DebugLogger)
                {
                    if (loggers_.Where(lgr => lgr is DebugLogger).Any())
                    {
                        return;
                    }
                }

                loggers_.Add(l);
            }
        }

        public static void RemoveLogger(ILogger l)
        {
            lock (loggers_)
            {
                // Disposal happens before removal, whether or not l was in the list.
                if (l is IDisposable)
                {
                    ((l as IDisposable)).Dispose();
                }

                // List.Remove drops only the first matching entry.
                loggers_.Remove(l);
            }
        }

        public static void ClearLoggers()
        {
            lock (loggers_)
            {
                foreach (var l in loggers_) {
                    if (l is IDisposable)
                    {
                        ((l as IDisposable)).Dispose();
                    }
                }

                loggers_.Clear();
            }
        }

        public static void Add(string msg)
        {
            // Returning early skips building an item, and for exceptions the ToString formatting,
            // when no sink exists.
            if (loggers_ == null || !loggers_.Any())
            {
                return;
            }

            Add(new StringLogItem(msg));
        }

        public static void Add(Exception e)
        {
            if (loggers_ == null || !loggers_.Any())
            {
                return;
            }

            Add(new ExceptionLogItem(e));
        }

        /// <summary>
        /// Log a LogItem.
        /// </summary>
        /// <param name="l">The LogItem to log.</param>
        public static void Add(LogItem l)
        {
            // Sinks run while the lock is held. A sink that throws stops delivery to later sinks,
            // and the exception reaches the caller.
            lock(loggers_)
            {
                foreach(var logger in loggers_)
                {
                    logger.Add(l);
                }                
            }
        }
    }

}
