/*
 * Builds the analytics events the bootstrapper reports over one run: a start event with the chosen
 * products and optional modules, then a fail, success or skip event with the elapsed time. Each
 * event is an action name with a parameter dictionary, and every one carries the same tracking id,
 * so the events of one run can be grouped.
 */
using System.Collections.Generic;

namespace QuareFen.AppCenter.Bootstrapper.Analytics
{
    /// <summary>
    /// The bootstrapper's GA4 events, each tagged with the run's tracking id.
    /// </summary>
    public static class AppCenterBootstrapperEvents
    {
        public static class InstallerBootstrapperStart
        {
            /// <summary>
            /// Each list is sent as one comma-joined string, e.g. products a and b give "a,b". A
            /// null list gives a null parameter and an empty list gives an empty string.
            /// </summary>
            public static AnalyticEvent Create(IEnumerable<string> products, IEnumerable<string> optionalModules, string trackingId)
                => new("installer_bootstrapper_start", new Dictionary<string, object>
                {
                    ["products"] = products == null ? null : string.Join(",", products),
                    ["optional_modules"] = optionalModules == null ? null : string.Join(",", optionalModules),
                    ["tracking_id"] = trackingId,
                });
        }

        public static class InstallerBootstrapperFail
        {
            public static AnalyticEvent Create(long elapsedMilliseconds, int hResult, string errorMessage, string trackingId)
                => new("installer_bootstrapper_fail", new Dictionary<string, object>
                {
                    ["elapsed_ms"] = elapsedMilliseconds,
                    ["hresult"] = hResult,
                    ["error_message"] = errorMessage,
                    ["tracking_id"] = trackingId,
                });
        }

        public static class InstallerBootstrapperSuccess
        {
            public static AnalyticEvent Create(long elapsedMilliseconds, string trackingId) => Elapsed("installer_bootstrapper_success", elapsedMilliseconds, trackingId);
        }

        public static class InstallerBootstrapperSkip
        {
            public static AnalyticEvent Create(long elapsedMilliseconds, string trackingId) => Elapsed("installer_bootstrapper_skip", elapsedMilliseconds, trackingId);
        }

        /// <summary>
        /// Success and skip share this shape, so both carry exactly the elapsed time and the
        /// tracking id.
        /// </summary>
        private static AnalyticEvent Elapsed(string action, long elapsedMilliseconds, string trackingId)
            => new(action, new Dictionary<string, object> { ["elapsed_ms"] = elapsedMilliseconds, ["tracking_id"] = trackingId });
    }
}
