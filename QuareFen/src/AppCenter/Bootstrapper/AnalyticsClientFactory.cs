/*
 * Builds the analytics client from the install configuration. The GA4 settings are chosen in two
 * lookups: first by the install's GA4 nickname, then by the current environment. Each lookup that
 * fails logs an error and falls back to a default. A random client id is filled in when the
 * install has none.
 */
namespace QuareFen.AppCenter.Bootstrapper
{
    using System;
    using QuareFen.Configuration;
    using QuareFen.Constants;
    using QuareFen.Constants.Analytics;
    using QuareFen.Core.Contracts.Interfaces;
    using QuareFen.Data;
    using GoogleAnalyticsMinimalCode;

    internal class AnalyticsClientFactory
    {

        private readonly ILogger logger;
        private readonly IEnvironmentContext environmentContext;
        private readonly ITestConfiguration testConfiguration;

        public AnalyticsClientFactory(ILogger logger,
            IEnvironmentContext environmentContext, ITestConfiguration testConfiguration)
        {
            this.logger = logger;
            this.environmentContext = environmentContext;
            this.testConfiguration = testConfiguration;
        }

        /// <summary>
        /// A new GUID is made on every call when AnalyticsId is null or empty, so without a stored
        /// id separate calls report as different clients.
        /// </summary>
        public AnalyticsClient CreateAnalyticsClient(InstallConfigurationData installConfigurationData)
        {
            GA4Configuration config = GetGA4Configuration(environmentContext, installConfigurationData);
            string analyticsId = installConfigurationData.AnalyticsId;
            if (string.IsNullOrEmpty(analyticsId))
            {
                analyticsId = Guid.NewGuid().ToString();                
            }

            // Only the value matters here; whether the test configuration had the GA4DebugView key
            // is ignored.
            _ = testConfiguration.TryReadValue("GA4DebugView", out bool debugView);

            return new Ga4AnalyticsClient(logger, analyticsId, config.MeasurementId, config.ApiSecret, installConfigurationData, debugView);
        }

        private GA4Configuration GetGA4Configuration(IEnvironmentContext environmentContext, InstallConfigurationData installConfigurationData)
        {
            GA4Configuration config = null;
            // First lookup maps the nickname to a set of per-environment configurations; an
            // unknown nickname falls back to the bootstrapper's default set.
            if (!GA4Configurations.GA4ConfigurationMap.TryGetValue(installConfigurationData.GA4QuareFenPrimary,
                        out var quareFenGA4Configurations))
            {
                // did not find the key, use default
                logger.LogError($"Could not find GA4 Configuration map for nickname {installConfigurationData.GA4QuareFenPrimary}. Using default");
                quareFenGA4Configurations = DefaultAnalyticsConfigurations.AppCenterBootStrapper.Configuration;
            }

            var env = environmentContext.GetEnvironment();
            if (!quareFenGA4Configurations.TryGetValue(env, out config))
            {
                // did not find the key, use default                
                logger.LogError($"Could not find GA4 Configuration with for environment {env} and nickname {installConfigurationData.GA4QuareFenPrimary}. Using default");
                // This second fallback needs the chosen set to contain a Production entry, because
                // the indexer throws when the key is absent.
                config = quareFenGA4Configurations[EnvironmentType.Production];
            }

            return config;
        }
    }
}
