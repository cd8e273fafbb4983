/*
 * Static helpers that give the environment name from the test configuration and the running
 * application's version.
 */
using System;
using System.Reflection;
using QuareFen.Configuration;
using QuareFen.Constants;
using QuareFen.Logging;

namespace QuareFen.Utils
{
    public static class MsEnvironmentNameProvider
    {
        /// <summary>
        /// The name of the environment that the test configuration selects, Production without
        /// one.
        /// </summary>
        public static string Name
        {
            get
            {
                // Each read builds a fresh provider, so the file is read again on every access and
                // nothing is cached.
                var provider = new ReloadingXDocumentProvider(new XDocumentLoader(new MobiInstallerLogger()),
                    TestConfigurationConstants.TestConfigurationFilePath);
                return new EnvironmentContext(new TestConfiguration(provider)).GetEnvironment().ToString();
            }
        }
    }

    public static class ApplicationVersion
    {
        public static Version GetCurrentApplicationVersion()
            => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
    }
}
