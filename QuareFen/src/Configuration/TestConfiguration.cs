/*
 * Reads test settings from an XML file. TestConfiguration looks up values in the document that
 * ReloadingXDocumentProvider hands out, and the provider loads it through XDocumentLoader whenever
 * the file's write time changes. A missing, deleted or unparsable file yields no document, so
 * every read then fails and callers keep their own defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using QuareFen.Constants;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Configuration
{
    public interface ITestConfiguration
    {
        bool TryReadValue<T>(string name, out T value);
        bool TryReadValue<T>(string name, IValueConverter<T> valueConverter, out T value);
    }

    public interface IEnvironmentContext
    {
        EnvironmentType GetEnvironment();
        BuildType BuildType { get; }
    }

    /// <summary>
    /// Typed values read from the elements under the root of the test configuration XML, e.g.
    /// &lt;TestConfiguration&gt;&lt;GA4DebugView&gt;true&lt;/GA4DebugView&gt;&lt;/TestConfiguration&gt;.
    /// </summary>
    public class TestConfiguration : ITestConfiguration
    {
        private readonly IXDocumentProvider documentProvider;

        public TestConfiguration(IXDocumentProvider documentProvider)
        {
            this.documentProvider = documentProvider;
        }

        public bool TryReadValue<T>(string name, out T value) => TryReadValue(name, null, out value);

        /// <summary>
        /// Takes the first child of the root whose local name matches, ignoring any XML namespace,
        /// and converts its trimmed text. Value stays default whenever false is returned, including
        /// when there is no document or no such element. The one-argument overload passes a null
        /// converter.
        /// </summary>
        public bool TryReadValue<T>(string name, IValueConverter<T> valueConverter, out T value)
        {
            value = default;
            var element = this.documentProvider.Document?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return element != null && ValueConvert.TryConvert(element.Value.Trim(), valueConverter, out value);
        }
    }

    public class XDocumentLoader : IXDocumentLoader
    {
        private readonly ILogger logger;

        public XDocumentLoader(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// A missing file returns null without logging; a file that exists but fails to parse has
        /// its error logged and also returns null.
        /// </summary>
        public XDocument Load(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            try
            {
                return XDocument.Load(filePath);
            }
            catch (Exception e)
            {
                this.logger.LogError(e);
                return null;
            }
        }
    }

    /// <summary>
    /// Loads the file again whenever its last write time changes; a missing file gives no
    /// document.
    /// </summary>
    public class ReloadingXDocumentProvider : IXDocumentProvider
    {
        private readonly IXDocumentLoader loader;
        private readonly string filePath;
        private DateTime? loadedWriteTime;
        private XDocument document;

        public ReloadingXDocumentProvider(IXDocumentLoader loader, string filePath)
        {
            this.loader = loader;
            this.filePath = filePath;
        }

        public XDocument Document
        {
            get
            {
                // Comparing write times skips parsing while the file is unchanged. Both values
                // start null, so with no file at the first access the loader is never called. A
                // failed load still records the write time, so a broken file isn't parsed again
                // until it changes. Deleting the file resets the document to null.
                DateTime? writeTime = File.Exists(this.filePath) ? File.GetLastWriteTimeUtc(this.filePath) : null;
                if (writeTime != this.loadedWriteTime)
                {
                    this.document = writeTime == null ? null : this.loader.Load(this.filePath);
                    this.loadedWriteTime = writeTime;
                }

                return this.document;
            }
        }
    }
}
