/*
 * Checks whether the test configuration file exists at its fixed path, and in both cases returns
 * the same Configuration instance it was given.
 */
using QuareFen.Constants;
using QuareFen.Logging;
using System;
using System.IO;

namespace QuareFen.AppCenter.Bootstrapper
{
    internal class TestConfigConfigurationUpdater
    {
        public Configuration Update(Configuration currentConfiguration)
        {
            string testConfigPath = TestConfigurationConstants.TestConfigurationFilePath;

            if (File.Exists(testConfigPath))
            {
                try
                {
                }
                catch (Exception ex)
                {
                    Log.WriteRelease(nameof(TestConfigConfigurationUpdater), $"Exception has occured while reading '{testConfigPath}': {ex.RecursiveMessageDump()}.");
                }
            }

            return currentConfiguration;
        }
    }
}
