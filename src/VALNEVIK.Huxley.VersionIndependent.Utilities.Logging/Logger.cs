/*
 * Formats each entry and writes it as one line to System.Diagnostics.Trace, so it reaches whatever
 * trace listeners are configured. Every public method passes its level word to Write. The
 * exception overloads format the exception through its ToString, which includes its stack trace.
 */
namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Logging
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    ///   Writes log entries to the trace listeners, each with its time, level and class name.
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// The name shown on every line, e.g. the full class name LogManager passes in.
        /// </summary>
        private readonly string _name;

        public Logger(string name)
        {
            _name = name;
        }

        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        public void Information(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public void Warning(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void WarningException(Exception exception)
        {
            // Passing the exception as an argument, not as the format, stops braces in its text
            // from being read as placeholders.
            Write("WARN", "{0}", exception);
        }

        public void WarningException(string message, Exception exception)
        {
            Write("WARN", "{0} {1}", message, exception);
        }

        public void ErrorException(Exception exception)
        {
            Write("ERROR", "{0}", exception);
        }

        public void ErrorException(string message, Exception exception)
        {
            Write("ERROR", "{0} {1}", message, exception);
        }

        private void Write(string level, string format, params object[] args)
        {
            // With no args the format is used as is, so literal braces in a plain message don't
            // make string.Format throw.
            var message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            // {0:u} writes the UTC time in sortable universal form ending in Z. A line reads time,
            // level, name, then message.
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:u} {1} {2}: {3}", DateTime.UtcNow, level, _name, message));
        }
    }
}
