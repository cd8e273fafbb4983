using System;
using System.Text;

namespace QuareFen.Logging
{
    /// <summary>
    /// Log levels from the lowest to the highest severity.
    /// </summary>
    public enum LogLevel
    {
        DebugInfo,
        Info,
        Error
    }

    public delegate void Logger(string message);

    public delegate void LogFileCreatedDelegate(object sender, string filePath);

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message and stack trace of the exception and of each inner exception, outermost
        /// first.
        /// </summary>
        public static string RecursiveMessageDump(this Exception exception)
        {
            var builder = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                builder.AppendLine($"{current.GetType().FullName}: {current.Message}");
                builder.AppendLine(current.StackTrace);
            }

            return builder.ToString();
        }
    }
}
