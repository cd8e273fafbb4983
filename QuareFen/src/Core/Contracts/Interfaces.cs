using System;
using System.Xml.Linq;
using QuareFen.Data;

namespace QuareFen.Core.Contracts.Interfaces
{
    public interface ILogger
    {
        void LogInfo(string message);
        void LogWarn(string message);
        void LogError(string message);
        void LogError(Exception exception);
    }

    public interface IXDocumentLoader
    {
        /// <summary>
        /// Null when the file is missing or cannot be read as XML.
        /// </summary>
        XDocument Load(string filePath);
    }

    public interface IXDocumentProvider
    {
        XDocument Document { get; }
    }

    public interface IInstallConfigurationDataSource
    {
        bool Exists();
        bool TryRead(out InstallConfigurationData installConfigurationData);
    }
}
