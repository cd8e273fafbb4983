using QuareFen.Platform;

namespace QuareFen
{
    public class TestConfigurationPathProvider
    {
        public static string GetConfigurationPath(DeploymentType deploymentType)
        {
            // Returns this same fixed path for every deployment type.
            return @"c:\_MS_\MSOS_test_config.xml";
        }
    }
}
