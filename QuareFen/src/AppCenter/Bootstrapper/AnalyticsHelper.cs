/*
 * Sends install-lifecycle analytics events for the bootstrapper through an injected client, and
 * tags each one with the process-wide tracking id. SendStartAnalytic reports the chosen products
 * and optional modules, then restarts the stopwatch. The fail, success and skip events report the
 * milliseconds elapsed since that restart, so the start event has to be sent before any of them.
 */
using System;
using GoogleAnalyticsMinimalCode;
using Quarefen.Diagnostics;
using QuareFen.AppCenter.Bootstrapper.Analytics;
using QuareFen.Data;

namespace QuareFen.AppCenter.Bootstrapper
{
    public class AnalyticsHelper
    {
        /// <summary>
        /// Measures time from the start event; it is restarted only in SendStartAnalytic and read
        /// by each later event.
        /// </summary>
        private readonly UnbiasedInterruptStopwatch stopwatch;
        private readonly IAnalyticsClient analyticsClient;
        private readonly InstallConfigurationData configuration;

        public AnalyticsHelper(IAnalyticsClient analyticsClient, InstallConfigurationData configuration)
        {
            this.stopwatch = new UnbiasedInterruptStopwatch();
            this.analyticsClient = analyticsClient;
            this.configuration = configuration;
        }

        public void SendStartAnalytic()
        {
            var analyticEvent = AppCenterBootstrapperEvents.InstallerBootstrapperStart.Create(configuration.Products,
                configuration.OptionalModules, Configuration.TrackingId);
            this.analyticsClient.SendEvent(analyticEvent);
            this.stopwatch.Restart();
        }

        public void SendFailAnalytic(Exception exception)
        {
            // A null exception is accepted: the event then carries a null message and an HResult
            // of 0. This happens when an installer result has no Error.
            var errorMessage = exception?.Message;
            var hResult = exception?.HResult ?? 0;
            var analyticEvent = AppCenterBootstrapperEvents.InstallerBootstrapperFail.Create(this.stopwatch.ElapsedMilliseconds, hResult, errorMessage, Configuration.TrackingId);
            this.analyticsClient.SendEvent(analyticEvent);
        }

        public void SendSuccessAnalytic()
        {
            var analyticEvent = AppCenterBootstrapperEvents.InstallerBootstrapperSuccess.Create(this.stopwatch.ElapsedMilliseconds, Configuration.TrackingId);
            this.analyticsClient.SendEvent(analyticEvent);
        }

        public void SendSkipAnalytic()
        {
            var analyticEvent = AppCenterBootstrapperEvents.InstallerBootstrapperSkip.Create(this.stopwatch.ElapsedMilliseconds, Configuration.TrackingId);
            this.analyticsClient.SendEvent(analyticEvent);
        }
    }
}
