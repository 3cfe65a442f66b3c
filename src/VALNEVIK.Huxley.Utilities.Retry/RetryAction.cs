/*
 * Runs a function up to retries + 1 times, sleeping a fixed delay after each failure. The first
 * success returns its value, and the last attempt's exception is rethrown. The Action overload
 * wraps the action in a function that returns true.
 */
namespace VALNEVIK.Huxley.Utilities.Retry
{
    using System;
    using System.Threading;

    using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

    /// <summary>
    ///   Runs a call again, after a delay, when it fails; rethrows the last failure once the retries are used up.
    /// </summary>
    public class RetryAction
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly int _retries;
        private readonly int _delayInMilliseconds;

        public RetryAction(int retries, int delayInMilliseconds)
        {
            _retries = retries;
            _delayInMilliseconds = delayInMilliseconds;
        }

        public void Execute(Action action)
        {
            Execute(() =>
            {
                action();
                return true;
            });
        }

        public T Execute<T>(Func<T> function)
        {
            // With retries = 2, attempts 0, 1 and 2 run: failures at 0 and 1 are logged and
            // followed by a sleep, and a failure at 2 is rethrown. Zero or negative retries means
            // one attempt and no sleep.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return function();
                }
                catch (Exception ex)
                {
                    if (attempt >= _retries)
                    {
                        // A bare throw keeps the original stack trace.
                        throw;
                    }

                    Log.WarningException(string.Format("Attempt {0} failed, retrying in {1} ms.", attempt + 1, _delayInMilliseconds), ex);
                    // Blocks the calling thread for the whole delay.
                    Thread.Sleep(_delayInMilliseconds);
                }
            }
        }
    }
}
