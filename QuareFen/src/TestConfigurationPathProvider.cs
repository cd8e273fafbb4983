/*
 * Returns one fixed test configuration file path; the deployment type does not affect it.
 */
using QuareFen.Constants;
using QuareFen.Platform;

namespace QuareFen
{
    public class TestConfigurationPathProvider
    {
        public static string GetConfigurationPath(DeploymentType deploymentType)
        {
            return TestConfigurationConstants.TestConfigurationFilePath;
        }
    }
}
