/*
 * Declares a class's logging calls: formatted messages at four levels, plus warning and error
 * entries for an exception, with or without a message.
 */
namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Logging
{
    using System;

    /// <summary>
    ///   Writes log entries for one class.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// format and args follow string.Format placeholders; Logger fills them with the invariant
        /// culture.
        /// </summary>
        void Debug(string format, params object[] args);

        void Information(string format, params object[] args);

        void Warning(string format, params object[] args);

        void Error(string format, params object[] args);

        void WarningException(Exception exception);

        void WarningException(string message, Exception exception);

        void ErrorException(Exception exception);

        void ErrorException(string message, Exception exception);
    }
}
