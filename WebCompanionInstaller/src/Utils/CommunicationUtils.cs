/*
 * Holds the static state every step of a run shares: the scenario, server URLs read once from the
 * application's settings, the version and ids in DataCollector, the web-protection flag, a
 * progress counter for the trace, and the posting of reports. The values are shared without locks,
 * so they suit steps that run one at a time, and InitProgressCounter has to come before
 * AdvanceProgress for the counts to mean anything.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;

namespace WebCompanionInstaller.Utils
{
    /// <summary>
    /// The run's scenario, progress and shared install data, the server settings, and the
    /// reports sent to the statistics server.
    /// </summary>
    internal static class CommunicationUtils
    {
        internal enum Scenarion
        {
            Install,
            Uninstall,
            Update
        }

        /// <summary>
        /// Install, the first member, until set; it goes into every report.
        /// </summary>
        internal static Scenarion CurrentScenario;

        /// <summary>
        /// Read when the class is first used; a missing setting leaves null.
        /// </summary>
        internal static string UpdateServerUrl = ConfigurationManager.AppSettings["UpdateServerUrl"];
        internal static string PreprodUpdateServerUrl = ConfigurationManager.AppSettings["PreprodUpdateServerUrl"];
        internal static string FeatureFlagsUrl = ConfigurationManager.AppSettings["FeatureFlagsUrl"];
        internal static string StatisticsUrl = ConfigurationManager.AppSettings["StatisticsUrl"];
        internal static string ThankYouPageUrl = ConfigurationManager.AppSettings["ThankYouPageUrl"];

        private static int progressTotal;
        private static int progressDone;
        private static string progressCaption;

        internal static class DataCollector
        {
            /// <summary>
            /// The assembly's four-part version, e.g. 1.2.3.4.
            /// </summary>
            internal static string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            /// <summary>
            /// Empty until GenerateInstallMachineIds fills them from the product key.
            /// </summary>
            internal static string MachineId = string.Empty;
            internal static string InstallId = string.Empty;
        }

        internal static class ServiceDataCollector
        {
            /// <summary>
            /// False until GetFeatureFlagDataStep reads a true flag.
            /// </summary>
            internal static bool IsWebProtection;
        }

        internal static void InitProgressCounter(int total, string caption)
        {
            // Resets the done count, so a new phase starts from zero.
            progressTotal = total;
            progressDone = 0;
            progressCaption = caption;
            Trace.WriteLine(caption);
        }

        internal static void AdvanceProgress(string stepName)
        {
            progressDone++;
            // With total 5 and caption "Install", the third call writes "Install: [3/5] name
            // done"; nothing stops the count from passing the total.
            Trace.WriteLine($"{progressCaption}: [{progressDone}/{progressTotal}] {stepName} done");
        }

        /// <summary>
        /// Posts the report with the scenario, version and ids; a failed post throws.
        /// </summary>
        internal static void SendReport(string eventName, string state, string detail = "")
        {
            // Sent as a form body; ids not yet set go as empty fields.
            var fields = new Dictionary<string, string>
            {
                ["event"] = eventName,
                ["state"] = state,
                ["scenario"] = CurrentScenario.ToString(),
                ["version"] = DataCollector.Version,
                ["machineId"] = DataCollector.MachineId,
                ["installId"] = DataCollector.InstallId,
                ["detail"] = detail,
            };
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Blocks until the server answers or 30 seconds pass; a timeout or network error
            // throws.
            using var response = client.PostAsync(StatisticsUrl, new FormUrlEncodedContent(fields)).GetAwaiter().GetResult();
            // Any non-success status throws here, so the trace line below is written only for
            // accepted reports.
            response.EnsureSuccessStatusCode();
            Trace.WriteLine("Reported " + string.Join("&", fields.Select(f => f.Key + "=" + f.Value)));
        }
    }
}
