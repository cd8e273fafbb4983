/*
 * Sets the given Configuration's InstallerConfiguration from the manager's data and returns that
 * same instance, so callers may ignore the return value.
 */
namespace QuareFen.AppCenter.Bootstrapper
{
    class InstallConfigurationUpdater
    {
        public Configuration Update(Configuration currentConfiguration, InstallConfigurationManager installConfigurationManager)
        {
            var updatedInstallConfiguration = installConfigurationManager.CreateConfigurationData();

            currentConfiguration.InstallerConfiguration = updatedInstallConfiguration;

            return currentConfiguration;
        }
    }
}
