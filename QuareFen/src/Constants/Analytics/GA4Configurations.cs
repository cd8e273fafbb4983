/*
 * Holds the GA4 stream settings, looked up first by nickname and then by environment. Only the
 * bootstrapper's stream is defined, and only for Production and Test.
 */
using System.Collections.Generic;

namespace QuareFen.Constants.Analytics
{
    /// <summary>
    /// The GA4 streams by nickname, then by environment. The ids and secrets are placeholders.
    /// </summary>
    public static class GA4Configurations
    {
        /// <summary>
        /// This name is both the key in GA4ConfigurationMap and the value the default install
        /// configuration stores as GA4QuareFenPrimary, which ties stored data to this stream.
        /// </summary>
        public const string AppCenterBootstrapperNickName = "AppCenterBootstrapper";

        public static readonly IReadOnlyDictionary<EnvironmentType, GA4Configuration> AppCenterBootstrapper = new Dictionary<EnvironmentType, GA4Configuration>
        {
            [EnvironmentType.Production] = new(AppCenterBootstrapperNickName, EnvironmentType.Production, true, "000000000", "0000000000", "G-PRODUCTION", "production-secret"),
            [EnvironmentType.Test] = new(AppCenterBootstrapperNickName, EnvironmentType.Test, true, "000000001", "0000000001", "G-TEST", "test-secret"),
        };

        public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<EnvironmentType, GA4Configuration>> GA4ConfigurationMap =
            new Dictionary<string, IReadOnlyDictionary<EnvironmentType, GA4Configuration>>
            {
                [AppCenterBootstrapperNickName] = AppCenterBootstrapper,
            };
    }

    public static class DefaultAnalyticsConfigurations
    {
        /// <summary>
        /// Pairs the AppCenter product name with the same environment map.
        /// </summary>
        public static readonly DefaultAnalyticsConfiguration AppCenterBootStrapper =
            new(ProductNames.AppCenter, GA4Configurations.AppCenterBootstrapper);
    }
}
