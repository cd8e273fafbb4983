/*
 * Closes a run: the report steps do nothing in Perform and post an event, a state and a detail
 * through CommunicationUtils.SendReport in Report, and a last step opens the thank-you page. The
 * states come from single-member enums whose names become the reported text.
 */
using System.Diagnostics;
using WebCompanionInstaller.Utils;

namespace WebCompanionInstaller.AppCore
{
    /// <summary>
    /// Sends a result to the statistics server when reported.
    /// </summary>
    internal abstract class ReportStep : InstallationStep
    {
        private readonly string eventName;
        private readonly string state;
        private readonly string detail;

        protected ReportStep(string eventName, string state, string detail = "")
        {
            this.eventName = eventName;
            this.state = state;
            this.detail = detail;
        }

        public override void Perform()
        {
        }

        public override void Report()
        {
            // The base work runs before the post; a failed post throws out of SendReport.
            base.Report();
            CommunicationUtils.SendReport(this.eventName, this.state, this.detail);
        }
    }

    internal class ReportInstallationResultStep : ReportStep
    {
        internal enum InstallState
        {
            Ok
        }

        public ReportInstallationResultStep(InstallState state) : base("result", state.ToString())
        {
        }
    }

    internal class ReportUnInstallationResultStep : ReportStep
    {
        internal enum UnInstallState
        {
            Ok
        }

        public ReportUnInstallationResultStep(UnInstallState state) : base("uninstall", state.ToString())
        {
        }
    }

    internal class ReportCompleteStep : ReportStep
    {
        internal enum InstallStatus
        {
            Complete
        }

        internal enum Trigger
        {
            Update
        }

        /// <summary>
        /// The detail carries both values, e.g. Update and an owner "x" give
        /// "trigger=Update;owner=x".
        /// </summary>
        public ReportCompleteStep(InstallStatus status, Trigger trigger, string owner)
            : base("complete", status.ToString(), $"trigger={trigger};owner={owner}")
        {
        }
    }

    /// <summary>
    /// Opens the thank-you page in the browser the switch names (/tyff, /tych, /tyie, /tyed),
    /// or in the default one.
    /// </summary>
    internal class LaunchThankYouPageStep : InstallationStep
    {
        private readonly CmdLineArgs cmdArgs;

        public LaunchThankYouPageStep(string[] args)
        {
            this.cmdArgs = new CmdLineArgs(args);
        }

        public override void Perform()
        {
            // The first switch present wins in this order; with none, explorer.exe opens the URL
            // in the default browser.
            var browser = this.cmdArgs.CheckArg("tyff") ? "firefox.exe"
                : this.cmdArgs.CheckArg("tych") ? "chrome.exe"
                : this.cmdArgs.CheckArg("tyie") ? "iexplore.exe"
                : this.cmdArgs.CheckArg("tyed") ? "msedge.exe"
                : "explorer.exe";
            // The install id is empty here unless GenerateInstallMachineIds has run before.
            var url = $"{CommunicationUtils.ThankYouPageUrl}?partner={this.cmdArgs.GetArgValue("partner")}&installId={CommunicationUtils.DataCollector.InstallId}";
            // The URL is quoted as one argument; the browser is not waited for, only its handle
            // released, and a null from Process.Start is tolerated.
            Process.Start(new ProcessStartInfo(browser, $"\"{url}\"") { UseShellExecute = false })?.Dispose();
        }
    }
}
