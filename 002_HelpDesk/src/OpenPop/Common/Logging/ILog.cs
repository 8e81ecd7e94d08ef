using System;

namespace OpenPop.Common.Logging
{
    /// <summary>
    /// This interface is used for logging error messages and debug messages.
    /// A implementing class should be able to log to many different channels if requested.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// Log an error message
        /// </summary>
        /// <param name="message">The message to log</param>
        void LogError(String message);

        /// <summary>
        /// Log a debug message.
        /// </summary>
        /// <param name="message">The message to log</param>
        void LogDebug(String message);
    }
}
