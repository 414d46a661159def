namespace PeltaRix.Backend
{
    /// <summary>
    /// Level of a log message
    /// </summary>
    internal enum TracingLevel
    {
        /// <summary>
        /// The names show in log lines, where tests count WARN and ERROR.
        /// </summary>
        INFO,
        WARN,
        ERROR
    }
}
