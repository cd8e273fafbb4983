/*
 * Adapts ILogger to the static Log under one tag. Info and warnings go to the release log, with
 * warnings prefixed, and errors go to the error log, with exceptions written as a recursive
 * message dump.
 */
using System;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Logging
{
    /// <summary>
    /// An ILogger that writes through the static Log.
    /// </summary>
    public class MobiInstallerLogger : ILogger
    {
        private const string Tag = "MobiInstaller";

        public void LogInfo(string message) => Log.WriteRelease(Tag, message);

        public void LogWarn(string message) => Log.WriteRelease(Tag, "Warning: " + message);

        public void LogError(string message) => Log.WriteError(Tag, message);

        public void LogError(Exception exception) => Log.WriteError(Tag, exception.RecursiveMessageDump());
    }
}
