namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Logging
{
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    /// <summary>
    ///   Hands out the logger of a class.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        ///   Gets the logger named after the class that calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetCurrentClassLogger()
        {
            var callingType = new StackFrame(1, false).GetMethod().DeclaringType;
            return new Logger(callingType == null ? "Unknown" : callingType.FullName);
        }
    }
}
