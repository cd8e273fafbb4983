using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using QuareFen.Constants;

namespace QuareFen.Logging
{
    /// <summary>
    /// Static class that provides functionality for logging.
    /// </summary>
    /// <remarks>
    /// To use call following methods:
    ///     InitLog() - to set the text log file. Call once on startup.
    ///     Close() - to close text log file. Call once on exit.
    ///     
    ///     WriteDebug() - to write debug messages.
    ///     WriteRelease() - to write release messages.
    ///     WriteError() - to write error messages.
    /// </remarks>
    internal static class Log
    {
        private static FileLogger fileLogger;

        /// <summary>
        /// Initializes logging. Call this when the app starts.
        /// </summary>
        /// <returns> The log file path </returns>
        /// <remarks>It could be called multiple time. Just don't use Close in such case.</remarks>
        public static string InitLog(string logDirName)
        {
            //create log folder
            String userDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Logs go under <user profile>\.quarefen\logs\<logDirName>, the folder that also holds
            // the device id file. The file name is the UTC start time in invariant digits, so two
            // starts in the same second share one file, appended.
            string logsDir = Path.Combine(userDirectory, DirectoryConstants.QuareFenUserDirectoryName, "logs", logDirName);
            if (!Directory.Exists(logsDir))
                Directory.CreateDirectory(logsDir);

            //open log file
            string logFilePath = Path.Combine(logsDir, DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".log");
            if (!String.IsNullOrEmpty(logFilePath))
            {
                fileLogger = new FileLogger(10000);
                fileLogger.Open(logFilePath);

                // Registering at DebugInfo also subscribes to Info and Error, so the file gets
                // every level. Each InitLog call adds one more subscription, and earlier file
                // loggers stay registered.
                LoggersRegistry.RegisterLogger(LogLevel.DebugInfo, fileLogger.WriteLine);
            }

            WriteRelease(nameof(Log), "Log started.");

            return logFilePath;
        }

        /// <summary>
        /// Closes the log.
        /// </summary>
        /// <remarks>Don't forget to call that when app is closed. It could ber called multiple time.</remarks>
        public static void Close()
        {
            // The logger stays registered; later messages reach the closed writer and are dropped.
            fileLogger?.Close();
            fileLogger = null;
        }

        /// <summary>
        /// Reads the specified XML file and writes its content to the log file.
        /// If the file cannot be read or prepared for writing, an error message gets written instead.
        /// Note: Uses WriteRelease method (which does not filter the log message) rather than WriteDebug.
        /// </summary>
        /// <param name="filePath">The path to the XML file to be read and logged.</param>
        public static void WriteXmlFileContent(string filePath)
        {
            try
            {
                // Any load or parse failure lands in the catch and is logged as a single line.
                var document = XDocument.Load(filePath);
                Log.WriteRelease(nameof(WriteXmlFileContent), $"XML file '{filePath}' content");
                using (var sw = new StringWriter())
                {
                    var xmlWriterSettings = new XmlWriterSettings() 
                    { Indent = true, NewLineOnAttributes = false, OmitXmlDeclaration = true };
                    using (var xmlWriter = XmlWriter.Create(sw, xmlWriterSettings))
                        document.WriteTo(xmlWriter);
                    sw.Flush();

                    // Each XML line becomes its own log line, written at DebugInfo with no
                    // timestamp, and counts toward the file's rotation limit.
                    var reader = new StringReader(sw.GetStringBuilder().ToString());
                    var line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                        WriteLine(line, LogLevel.DebugInfo, false);
                }
            }
            catch (Exception e)
            {
                Log.WriteRelease(nameof(WriteXmlFileContent), $"Error reading or processing the XML file: {e.Message}");
            }
        }

        /// <summary>
        /// Writes the specified debug message to the log.
        /// </summary>
        /// <param name="tag"> The tag. Can be empty but not null </param>
        /// <param name="message"> The debug message. Can be empty but not null </param>
        public static void WriteDebug(string tag, string format, params object[] args)
        {
            WriteLine(LogLevel.DebugInfo, tag, format, args);
        }

        /// <summary>
        /// Writes the specified release message to the log.
        /// </summary>
        /// <param name="tag"> The tag. Can be empty but not null </param>
        /// <param name="message"> The release message. Can be empty but not null </param>
        public static void WriteRelease(string tag, string format, params object[] args)
        {
            WriteLine(LogLevel.Info, tag, format, args);
        }

        /// <summary>
        /// Writes the error message.
        /// </summary>
        /// <param name="tag"> The tag. Can be empty but not null </param>
        /// <param name="message"> The error message. Can be empty but not null </param>
        public static void WriteError(string tag, string format, params object[] args)
        {
            WriteLine(LogLevel.Error, tag, format, args);
        }

        /// <summary>
        /// Writes the current stack trace as a debug message.
        /// </summary>
        /// <param name="tag"> The tag. Can be empty but not null </param>
        public static void WriteStackTrace([CallerMemberName] string tag = null)
        {
            // "{0}" keeps braces in the stack text from being read as format items.
            // CallerMemberName fills the tag with the calling member's name.
            WriteDebug(tag, "{0}", Environment.StackTrace);
        }

        static void WriteLine(LogLevel logLevel, string tag, string format, params object[] args)
        {
            // Skips building the message when no one listens at this level.
            if (LoggersRegistry.HasLoggerFor(logLevel))
            {
                var message = CreateLogMessage(tag, format, args);

                WriteLine(message, logLevel);
            }
        }

        /// <summary>
        /// Goes straight to the registry without the HasLoggerFor check; PrintMessage ignores
        /// levels with no listeners.
        /// </summary>
        static void WriteLine(string message, LogLevel logLevel, bool useTimestamp = true)
        {
            string messageToDisplay = useTimestamp ? AddTimestamp(message) : message;
            LoggersRegistry.PrintMessage(logLevel, messageToDisplay);
        }

        private static string CreateLogMessage(string tag, string format, params object[] args)
        {
            StringBuilder messageBuilder = new StringBuilder();

            messageBuilder.Append("[").Append(tag).Append("] ");
            if (!String.IsNullOrEmpty(format))
            {
                // string.Format runs only when there are real arguments. A message passed without
                // arguments is appended as is, so interpolated text with braces, such as exception
                // dumps, cannot throw FormatException. For example, ("Log", "n={0}", 3) gives
                // "[Log] n=3".
                if (args.Length > 0)
                    messageBuilder.AppendFormat(format, args);
                else
                    messageBuilder.Append(format);
            }
            return messageBuilder.ToString();
        }

        private static string AddTimestamp(string message)
        {
            // Local time, unlike the UTC file name; the prefix takes the form "[MM.dd
            // HH:mm:ss.fff] ".
            return $"[{DateTime.Now:MM.dd HH:mm:ss.fff}] {message}";
        }
    }
}
