namespace QuareFen.Logging
{
    /// <summary>
    /// Provides a mechanism for registering and invoking logging methods or delegates.
    /// </summary>
    internal static class LoggersRegistry
    {
        private static event Logger DebugInfoLoggers;
        private static event Logger InfoLoggers;
        private static event Logger ErrorLoggers;

        /// <summary>
        /// Registers a logging method with the specific log level.
        /// </summary>
        /// <param name="forLevel">The log level to which the method should be bound.</param>
        /// <param name="logger">A method that takes a string message and logs it.</param>
        public static void RegisterLogger(LogLevel forLevel, Logger logger)
        {
            // Levels cascade: DebugInfo subscribes to all three events, Info to Info and Error,
            // and Error only to Error. The level given is the lowest severity the logger receives.
            switch (forLevel)
            {
                case LogLevel.DebugInfo:
                    {
                        DebugInfoLoggers += logger;
                    }
                    goto case LogLevel.Info;
                case LogLevel.Info:
                    {
                        InfoLoggers += logger;
                    }
                    goto case LogLevel.Error;
                case LogLevel.Error:
                    {
                        ErrorLoggers += logger;
                    }
                    break;
            }
        }

        /// <summary>
        /// Unregisters a logging method from all log levels.
        /// </summary>
        /// <param name="logger">The logging method to be unregistered.</param>
        public static void UnregisterLogger(Logger logger)
        {
            // Each removal drops one subscription per level, so a delegate added twice needs two
            // calls.
            DebugInfoLoggers -= logger;
            InfoLoggers -= logger;
            ErrorLoggers -= logger;
        }

        internal static void PrintMessage(LogLevel level, string message) // NOTE: not used from outside of this assembly
        {
            // Unknown levels are ignored.
            switch (level)
            {
                case LogLevel.DebugInfo:
                    DebugInfoLoggers?.Invoke(message);
                    break;
                case LogLevel.Info:
                    InfoLoggers?.Invoke(message);
                    break;
                case LogLevel.Error:
                    ErrorLoggers?.Invoke(message);
                    break;
            }
        }

        /// <summary>
        /// Lets callers skip building a message no one will receive; unknown levels report false.
        /// </summary>
        internal static bool HasLoggerFor(LogLevel level) // NOTE: not used from outside of this assembly
        {
            switch (level)
            {
                case LogLevel.DebugInfo: return DebugInfoLoggers != null;
                case LogLevel.Info: return InfoLoggers != null;
                case LogLevel.Error: return ErrorLoggers != null;
            }
            return false;
        }
    }
}
