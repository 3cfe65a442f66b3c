/*
 * Extension methods that run a call on a service object and handle the two usual failures of
 * remote WCF calls, TimeoutException and CommunicationException (which includes FaultException).
 * On either one the optional exception action runs first. The exception is then rethrown when
 * rethrow is Rethrow.Yes and swallowed for any other value. Any other exception type passes
 * through untouched.
 */
using System;
using System.ServiceModel;

namespace Huxley.Sync.Client.Providers
{
    public static class RemoteCallHelper
    {
        public static void CallRemoteService<TService>(this TService service,
            Action<TService> call,
            Action exceptionAction = null,
            Rethrow rethrow = Rethrow.Yes)
        {
            try
            {
                call.Invoke(service);
            }
            catch (TimeoutException)
            {
                if (exceptionAction != null)
                {
                    exceptionAction.Invoke();
                }

                if (rethrow == Rethrow.Yes)
                {
                    // The bare throw keeps the original stack trace.
                    throw;
                }
            }
            catch (CommunicationException)
            {
                if (exceptionAction != null)
                {
                    exceptionAction.Invoke();
                }

                if (rethrow == Rethrow.Yes)
                {
                    throw;
                }
            }
        }

        public static R CallRemoteService<TService, R>(this TService service,
            Func<TService, R> call,
            Func<R> exceptionAction = null,
            Rethrow rethrow = Rethrow.Yes)
        {
            try
            {
                return call.Invoke(service);
            }
            catch (TimeoutException)
            {
                // The fallback's value only reaches the caller when the exception is swallowed;
                // without a fallback the result is default(R), such as null or 0.
                R ret = default(R);
                if (exceptionAction != null)
                {
                    ret = exceptionAction.Invoke();
                }

                if (rethrow == Rethrow.Yes)
                {
                    throw;
                }

                return ret;
            }
            catch (CommunicationException)
            {
                R ret = default(R);
                if (exceptionAction != null)
                {
                    ret = exceptionAction.Invoke();
                }

                if (rethrow == Rethrow.Yes)
                {
                    throw;
                }

                return ret;
            }
        }
    }
}
