/*
 * Launches the installer app by activating a custom protocol URI through the Windows launcher, and
 * reports the outcome as an ExecutionResult that holds the launch flag and any caught exception.
 * The arguments are joined into the URI payload. Failures are logged and sent to Sentry, and no
 * exception leaves the method.
 */
using QuareFen.Constants;
using QuareFen.Data;
using QuareFen.Logging;
using QuareFen.Processes;
using Sentry;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.System;

namespace QuareFen.AppCenter.Bootstrapper.ProcessManagement
{
    public class ExecutableRunner
    {
        /// <summary>
        /// Launches the installer through its protocol link, with arguments joined by spaces after
        /// the scheme. For example, ["a", "b"] gives "quarefen-appcenter-protocol:a b". Null or
        /// empty arguments give only the scheme and colon.
        /// </summary>
        public async Task<ExecutionResult> RunMobiInstallerAsync(params string[] args)
        {
            // Both values stay at their defaults unless they are set below. A throw before or
            // during the launch returns false with the exception, while a refused launch returns
            // false with a null exception.
            Exception? ex = null;
            bool wasLaunched = false;

            try
            {
                string payload = HasArguments(args) ? FormatArguments(args) : string.Empty;
                string uriString = $"{ProtocolsConstants.MobiAppCenterProtocolName}:{payload}";
                Uri uri = new(uriString);

                wasLaunched = await Launcher.LaunchUriAsync(uri);

                if (wasLaunched)
                {
                    Log.WriteRelease(nameof(ExecutableRunner), $"MobiInstaller launched successfully.");
                }
                else
                {
                    // The protocol's support status is queried only when the launch is refused, so
                    // the log shows whether Windows can handle the scheme at all.
                    var queryStatus = await Launcher.QueryUriSupportAsync(uri, LaunchQuerySupportType.Uri);
                    Log.WriteRelease(nameof(ExecutableRunner), $"MobiInstaller failed to launch. LaunchQuerySupportStatus: {queryStatus}");
                }
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(ExecutableRunner), e.RecursiveMessageDump());
                SentrySdk.CaptureException(e);
                ex = e;
            }

            return new ExecutionResult(wasLaunched, ex);
        }

        private bool HasArguments(string[] args) => args is not null && args.Length != 0;

        private string FormatArguments(string[] argumentPairs) => string.Join(" ", argumentPairs);
    }
}
