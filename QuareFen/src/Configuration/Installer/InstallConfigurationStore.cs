/*
 * Produces and stores the install configuration. A generator fills in the default products,
 * modules and analytics settings, and the file store serializes given or generated data to JSON at
 * a fixed path. The store calls the generator only when it is handed null, so a caller that
 * already holds data skips generation.
 */
using System;
using System.Linq;
using System.Text.Json;
using QuareFen.AppCenter.Bootstrapper;
using QuareFen.Constants;
using QuareFen.Constants.Analytics;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Data;
using QuareFen.Windows;

namespace QuareFen.Configuration.Installer
{
    public interface IInstallConfigurationManager
    {
        InstallConfigurationData CreateConfigurationData();
        bool Exists();
    }

    public interface IInstallConfigurationDataGenerator
    {
        InstallConfigurationData Generate();
    }

    public interface IFileInstallConfigurationDataStore
    {
        void Store(InstallConfigurationData installConfigurationData);
    }

    /// <summary>
    /// The defaults: the pair's products and modules, the bootstrapper's GA4 stream, the hashed
    /// device id as analytics id and a permile bucket from 0 to 999.
    /// </summary>
    public class DefaultInstallConfigurationDataGenerator : IInstallConfigurationDataGenerator
    {
        private readonly DefaultProductModulesPair defaultProductModulesPair;

        public DefaultInstallConfigurationDataGenerator(DefaultProductModulesPair defaultProductModulesPair)
        {
            this.defaultProductModulesPair = defaultProductModulesPair;
        }

        /// <summary>
        /// Permile is drawn anew on each call, so repeated generation gives different buckets, and
        /// it is stored as text. ToArray snapshots the pair's products and modules, so later
        /// changes to the pair don't reach this data.
        /// </summary>
        public InstallConfigurationData Generate() => new InstallConfigurationData
        {
            Products = this.defaultProductModulesPair.Products.ToArray(),
            OptionalModules = this.defaultProductModulesPair.OptionalModules.ToArray(),
            Permile = new Random().Next(1000).ToString(),
            AnalyticsId = MsDeviceId.GetHashedDeviceId(),
            GA4QuareFenPrimary = GA4Configurations.AppCenterBootstrapperNickName,
        };
    }

    /// <summary>
    /// Writes the data as JSON to the file, creating its folder; nothing given stores the
    /// defaults.
    /// </summary>
    public class FileInstallConfigurationDataStore : IFileInstallConfigurationDataStore
    {
        private readonly ILogger logger;
        /// <summary>
        /// Consulted only by Store, and only when no data is given.
        /// </summary>
        private readonly IInstallConfigurationDataGenerator defaultGenerator;
        private readonly string filePath;

        public FileInstallConfigurationDataStore(ILogger logger, IInstallConfigurationDataGenerator defaultGenerator, string filePath)
        {
            this.logger = logger;
            this.defaultGenerator = defaultGenerator;
            this.filePath = filePath;
        }

        /// <summary>
        /// Serialization uses the source-generated metadata for InstallConfigurationData rather
        /// than reflection. Only a successful write is logged; when TryWrite returns false, Store
        /// returns with nothing logged.
        /// </summary>
        public void Store(InstallConfigurationData installConfigurationData)
        {
            var json = JsonSerializer.Serialize(installConfigurationData ?? this.defaultGenerator.Generate(),
                JsonSourceGenerationContext.Default.InstallConfigurationData);
            if (new TempJsonFileWriter().TryWrite(this.filePath, json))
            {
                this.logger.LogInfo($"Install configuration data stored to '{this.filePath}'.");
            }
        }
    }
}
