/*
 * Decides which install configuration the bootstrapper uses. It prefers data embedded in the
 * executable payload, completed from generated defaults, and uses the defaults alone when no
 * payload is obtained. The result is written to a file-backed global store before it is returned.
 * A store failure is logged and does not stop the result from being returned.
 */
using System;
using QuareFen.Configuration.Installer;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Data;
using QuareFen.Logging;
using Sentry;

namespace QuareFen.AppCenter.Bootstrapper
{
    class InstallConfigurationManager : IInstallConfigurationManager
    {
        private readonly ILogger logger;
        private readonly IInstallConfigurationDataSource payloadInstallConfigurationDataSource;
        private readonly IFileInstallConfigurationDataStore globalInstallConfigurationDataStore;
        private readonly IInstallConfigurationDataGenerator installConfigurationDataGenerator;

        public InstallConfigurationManager(ILogger logger, IInstallConfigurationDataSource payloadInstallConfigurationDataSource, IFileInstallConfigurationDataStore globalInstallConfigurationDataStore, IInstallConfigurationDataGenerator installConfigurationDataGenerator)
        {
            this.logger = logger;
            this.payloadInstallConfigurationDataSource = payloadInstallConfigurationDataSource;
            this.globalInstallConfigurationDataStore = globalInstallConfigurationDataStore;
            this.installConfigurationDataGenerator = installConfigurationDataGenerator;
        }

        /// <summary>
        /// Defaults are generated on every call, even when a payload is read, because they also
        /// fill missing payload fields.
        /// </summary>
        public InstallConfigurationData CreateConfigurationData()
        {
            this.logger.LogInfo("InstallConfigurationManager: Reading InstallConfigurationData...");

            InstallConfigurationData payloadInstallConfigurationData = null;

            this.logger.LogInfo("InstallConfigurationManager: Reading InstallConfigurationData from payload...");
            // The boolean result is ignored, so a failed read is recognized only by the out value
            // being null afterwards.
            this.payloadInstallConfigurationDataSource.TryRead(out payloadInstallConfigurationData);

            InstallConfigurationData defaultConfigurationData = this.installConfigurationDataGenerator.Generate();

            if (payloadInstallConfigurationData == null)
            {
                this.logger.LogWarn("InstallConfigurationManager: Payload was null!");
                payloadInstallConfigurationData = defaultConfigurationData;

                if (payloadInstallConfigurationData == null)
                {
                    throw new InvalidOperationException("Critical Error!: Default Install Data Generator returned null!");
                }
            } else
            {
                // Only Permile and AnalyticsId are backfilled, and only when null or empty. For
                // example, a payload without an AnalyticsId takes the default's id but keeps its
                // own Permile and all other fields.
                if (string.IsNullOrEmpty(payloadInstallConfigurationData.Permile))
                {
                    payloadInstallConfigurationData.Permile = defaultConfigurationData.Permile;
                }

                if (string.IsNullOrEmpty(payloadInstallConfigurationData.AnalyticsId))
                {
                    payloadInstallConfigurationData.AnalyticsId = defaultConfigurationData.AnalyticsId;
                }
            }

            this.logger.LogInfo("InstallConfigurationManager: Storing InstallConfigurationData to global store...");
            try
            {
                this.globalInstallConfigurationDataStore.Store(payloadInstallConfigurationData);
            }
            catch (Exception e)
            {
                this.logger.LogError(e);
            }

            return payloadInstallConfigurationData;
        }

        /// <summary>
        /// Reports only whether the payload source exists; the store and the defaults are not
        /// consulted.
        /// </summary>
        public bool Exists()
        {
            return this.payloadInstallConfigurationDataSource.Exists();
        }
    }
}
