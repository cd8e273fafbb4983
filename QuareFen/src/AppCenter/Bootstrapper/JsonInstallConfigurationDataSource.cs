/*
 * Reads install configuration embedded in the running executable. It first looks for a payload
 * through SignaturePayloadExtractor and, if that fails, falls back to ExePayloadReader. The text
 * found is then parsed into InstallConfigurationData. Read and parse failures are logged, sent to
 * Sentry and returned as false.
 */
using System.Reflection;
using QuareFen.AppCenter.Bootstrapper.SignaturePayload;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Data;
using QuareFen.Installer.Common;
using QuareFen.Logging;
using Sentry;

namespace QuareFen.AppCenter.Bootstrapper
{
    class JsonInstallConfigurationDataSource : IInstallConfigurationDataSource
    {
        private readonly ILogger logger;
        private readonly Configuration configuration;

        public JsonInstallConfigurationDataSource(ILogger logger, Configuration configuration)
        {
            this.logger = logger;
            this.configuration = configuration;
        }

        /// <summary>
        /// Always reports true; whether a payload is actually present is known only after TryRead.
        /// </summary>
        public bool Exists()
        {
            return true;
        }

        public bool TryRead(out InstallConfigurationData installConfigurationData)
        {
            // Set first so that callers see null whenever reading fails before parsing.
            installConfigurationData = null;

            var location = Assembly.GetExecutingAssembly().Location;
            var reader = new ExePayloadReader(location);
            string payload = null;

            var signatureExtractor = new SignaturePayloadExtractor(this.logger);
            var success = signatureExtractor.TryFindPayload(location, out payload);
            // The second reader runs only when the signature search fails, so a payload found
            // through the signature takes precedence.
            if (!success)
            {
                success = reader.TryReadPayload(out payload);
            }

            var configurationDataParser = new ExePayloadParser();

            if (success)
            {
                success = configurationDataParser.TryParse(payload, out installConfigurationData);

                if (!success)
                {
                    var message = "Failed to parse json string read from executable payload.";
                    Log.WriteError(nameof(JsonInstallConfigurationDataSource), message);
                    SentrySdk.CaptureMessage(message, SentryLevel.Error);
                }
            } else
            {
                var message = "Failed to read the payload from the executable.";
                Log.WriteError(nameof(JsonInstallConfigurationDataSource), message);
                SentrySdk.CaptureMessage(message, SentryLevel.Error);
            }

            return success;
        }
    }
}
