/*
 * Builds ordered sequences of installation steps for install, update, component update and
 * uninstall in the non-admin install folder, and runs them. Each Get*Procedure method is an
 * iterator, so its setup code (progress counter, owner lookup, argument parsing) and each step's
 * construction run only while StepExecuter enumerates it, one step at a time between cancellation
 * checks. StepExecuter drives every step through Init, Perform and Report and turns the outcome
 * into 0, 1 or -1. The Run* entry points first set the shared CommunicationUtils.CurrentScenario,
 * then hand the matching procedure to StepExecuter.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WebCompanionInstaller.Utils;
using System.Diagnostics;
using WebCompanionInstaller.AppCore;
using WebCompanionInstaller.Exception;
using System.Security.Principal;
namespace WebCompanionInstaller
{
    /// <summary>
    /// Keeps no state of its own; the scenario, progress counter and data collector it touches live
    /// in CommunicationUtils.
    /// </summary>
    internal static class NonAdminController
    {
        /// <summary>
        /// Polled by StepExecuter before each step; returning true ends the run with result 1, and
        /// steps already performed are not rolled back.
        /// </summary>
        internal delegate bool IsCanceledHandler();

        internal static IEnumerable<IInstallationStep> GetUpdateProcedure(params string[] args)
        {
            // The same temp path is given to DownloadStep and used to build the archive path for
            // UnzipStep, so both steps see one location.
            string tempDir = Path.GetTempPath();

            // Because this method is an iterator, this call runs on the first enumeration by
            // StepExecuter, not when GetUpdateProcedure is called.
            CommunicationUtils.InitProgressCounter(16, "Preparing for upgrading Web Companion");

            String processOwner = ProcessAsUser.GetProcessOwner(Process.GetCurrentProcess().Id).ToLower();
            // The owner name is lowercased and checked for the word for system in several
            // languages; for example an owner of "nt authority\system" gives asUser true, which is
            // passed to the final launch step.
            bool asUser = processOwner.Contains("system") || processOwner.Contains("système") || processOwner.Contains("sistema") || processOwner.Contains("система");

            Trace.WriteLine("WebCompanionInstaller owner=" + processOwner);
            Trace.WriteLine("AsUser=" + asUser);

            var cmdLineArgs = new CmdLineArgs(args);
            var preprod = cmdLineArgs.CheckArg("preprod");

            yield return new GetFeatureFlagDataStep(args);
            yield return new UpdatePrerequisiteStep(args);
            yield return new GenerateInstallMachineIds(args);
            yield return new StopProcess(InstallUtils.WcProcessName);

            // Update allows 10 minutes and 10 tries; the validator passes the URL and local file
            // path to ZipUtils.IsZipValid.
            yield return new DownloadStep(true, tempDir, TimeSpan.FromMinutes(10), 10, args)
            {
                Validator = (url, filePath) => ZipUtils.IsZipValid(url, filePath)
            };

            // The archive is expected at tempDir\WebCompanion.zip, the temp folder given to the
            // download step above.
            yield return new UnzipStep(Path.Combine(tempDir, "WebCompanion.zip"), InstallUtils.GetInstallFolderNonAdmin());

            yield return new CreateConfigFile(args);
            yield return new SaveFirefoxPathToRegistry(false, args);
            yield return new RemoveUninstallInfoStep(args);
            yield return new UninstallInfoStep(args);
            // This first launch sets update and silent and leaves WaitForExit at its default,
            // while the second launch sets WaitForExit to false so the procedure moves on without
            // waiting for that process.
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolderNonAdmin(), "WebCompanion.exe"))
            {
                 silent = true,
                 preprod = preprod,
                update = true,
                InitMessage = "Applying update for distributed components..."
            };


            // Only this launch receives AsUser, computed from the process owner at the start of
            // the procedure.
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolderNonAdmin(), "WebCompanion.exe"), "")
            {
                preprod = preprod,
                AsUser = asUser,
                afterupdate = true,
                WaitForExit = false,
                InitMessage = "Launching WC after update..."
            };
            // The lowercased owner name collected at the start is passed along with the completion
            // report.
            yield return new ReportCompleteStep(ReportCompleteStep.InstallStatus.Complete, ReportCompleteStep.Trigger.Update, processOwner);

        }

        /// <summary>
        /// A shorter chain than the full update: no prerequisite, config, registry or
        /// uninstall-info steps, and it unzips the search module package instead of the main
        /// archive.
        /// </summary>
        internal static IEnumerable<IInstallationStep> GetComponentUpdateProcedure(params string[] args)
        {
            string tempDir = Path.GetTempPath();

            CommunicationUtils.InitProgressCounter(7, "Preparing for upgrading component of Web Companion");

            String processOwner = ProcessAsUser.GetProcessOwner(Process.GetCurrentProcess().Id).ToLower();
            bool asUser = processOwner.Contains("system") || processOwner.Contains("système") || processOwner.Contains("sistema") || processOwner.Contains("система");

            Trace.WriteLine("WebCompanionInstaller owner=" + processOwner);
            Trace.WriteLine("AsUser=" + asUser);

            var cmdLineArgs = new CmdLineArgs(args);
            var preprod = cmdLineArgs.CheckArg("preprod");
            yield return new GetFeatureFlagDataStep(args);
            yield return new GenerateInstallMachineIds(args);
            yield return new StopProcess(InstallUtils.WcProcessName);
            yield return new DownloadStep(true, tempDir, TimeSpan.FromMinutes(10), 10, args)
            {
                Validator = (url, filePath) => ZipUtils.IsZipValid(url, filePath)
            };
            // Same temp folder and target folder as the full update, but the archive name comes
            // from InstallUtils.SearchModulePackageName.
            yield return new UnzipStep(Path.Combine(tempDir, InstallUtils.SearchModulePackageName), InstallUtils.GetInstallFolderNonAdmin());
            // A single launch combines what the full update splits into two: silent,
            // componentupdate, AsUser and no waiting for exit.
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolderNonAdmin(), "WebCompanion.exe"), "")
            {
                silent = true,
                preprod = preprod,
                componentupdate = true,
                AsUser = asUser,
                WaitForExit = false,
                InitMessage = "Launching WC after update..."
            };
            yield return new ReportCompleteStep(ReportCompleteStep.InstallStatus.Complete, ReportCompleteStep.Trigger.Update, processOwner);

        }

        /// <summary>
        /// Reads its switches from the arguments up front; in this iterator that parsing happens
        /// when StepExecuter starts enumerating.
        /// </summary>
        internal static IEnumerable<IInstallationStep> GetInstallationProcedure(params string[] args)
        {
            string tempDir = Path.GetTempPath();

            CommunicationUtils.InitProgressCounter(15, "Preparing for installing Web Companion");

            var cmdLineArgs = new CmdLineArgs(args);
            var silent = cmdLineArgs.CheckArg("silent");
            var preprod = cmdLineArgs.CheckArg("preprod");
            var newUi = cmdLineArgs.CheckArg("newui");
            var skipHms = cmdLineArgs.CheckArg("skiphms");
            var runbundle = cmdLineArgs.CheckArg("runbundle");
            var nonAdmin = cmdLineArgs.CheckArg("nonadmin");
            // geo stays string.Empty unless a geo argument is present; in that case the install
            // launch below receives string.Empty.
            var geo = string.Empty;
            var featureassistant = cmdLineArgs.CheckArg("featureassistant");
            var staging = cmdLineArgs.CheckArg("staging");
            var chromeSearch = cmdLineArgs.CheckArg("chromesearch");
            var searchenbl = cmdLineArgs.CheckArg("searchenbl");
            if (cmdLineArgs.CheckArg("geo"))
            {
                geo = cmdLineArgs.GetArgValue("geo");
            }
            var showThankYou = cmdLineArgs.CheckArg("thankyou");
            var tyff = cmdLineArgs.CheckArg("tyff");
            var tyie = cmdLineArgs.CheckArg("tyie");
            var tych = cmdLineArgs.CheckArg("tych");
            var tyed = cmdLineArgs.CheckArg("tyed");

            yield return new GenerateInstallMachineIds(args);
            yield return new PrerequisitesStep();
            yield return new GetFeatureFlagDataStep(args);
            // A fresh install uses a shorter download timeout than update, 2 minutes instead of
            // 10, and 4 tries instead of 10.
            yield return new DownloadStep(true, tempDir, TimeSpan.FromMinutes(2), 4, args)
            {
                Validator = (url, filePath) => ZipUtils.IsZipValid(url, filePath)
            };
            
            yield return new UnzipStep(Path.Combine(tempDir, "WebCompanion.zip"), InstallUtils.GetInstallFolderNonAdmin());
            // Evaluated during enumeration, so exactly one of the two uninstall-info steps is
            // produced, chosen by the runbundle switch.
            if (runbundle)
                yield return new UninstallByBundleStep(args);
            else
                yield return new UninstallInfoStep(args);

            yield return new CreatePartnerFileStep(args);
            yield return new CreatePlatformInfoFileStep(args);
            yield return new CreateLanguageFileStep(args);
            yield return new CreateTrustedSites();
            yield return new SaveFirefoxPathToRegistry(true, args);
            // The staging switch is passed as a value, so the step receives it whether it is true
            // or false.
            yield return new SaveStagingStateToRegistry(staging, args);
            yield return new UpdateInstalledRegistry(true, args);
            yield return new SaveRevertSettingsInfo(args);
            // The install launch carries the selected configuration (geo, chromesearch,
            // searchenbl); the following launch sets WaitForExit to false and passes
            // featureassistant instead.
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolderNonAdmin(), "WebCompanion.exe"))
            {
                silent = silent,
                preprod = preprod,
                install = true,
                geo = geo,
                chromesearch = chromeSearch,
                searchenbl = searchenbl,
                InitMessage = "Applying Selected Configuration ..."
            };
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolderNonAdmin(), "WebCompanion.exe"))
            {
                silent = silent,
                preprod = preprod,
                afterinstall = true,
                featureassistant = featureassistant,
                WaitForExit = false,
                InitMessage = "Launching WC after install ..."
            };

            // Any one of the five switches is enough; for example only tych set still yields the
            // thank-you step.
            if (showThankYou || tyff || tyie || tych || tyed)
            {
                yield return new LaunchThankYouPageStep(args);
            }

            // Reached only when every earlier step finished without cancellation or an
            // InstallationException.
            yield return new ReportInstallationResultStep(ReportInstallationResultStep.InstallState.Ok);

        }

        /// <summary>
        /// Downloads nothing; it stops the process, removes registration, data folders and
        /// shortcuts, then deletes its own install folder last.
        /// </summary>
        internal static IEnumerable<IInstallationStep> GetUnInstallationProcedure(params string[] args)
        {
            CommunicationUtils.InitProgressCounter(16, "Preparing for removing Web Companion");

            yield return new GenerateInstallMachineIds(args);
            // Stops the running process before any of the folder removals that follow.
            yield return new StopProcess(InstallUtils.WcProcessName);
            yield return new RemoveUninstallInfoStep(args);
            yield return new RemoveAppdataFolder(InstallUtils.GetLocalAppDataFolder(), InstallUtils.WcProcessName);
            yield return new RemoveAppdataFolder(InstallUtils.GetLocalAppDataFolder(), InstallUtils.SearchFolderName);
            yield return new RemoveFolder(InstallUtils.GetNonAdminOptionsFolder());
            yield return new RemoveFolder(InstallUtils.GetLocalAppDataWCFolder());
            yield return new RemoveFolder(InstallUtils.GetRoamingAppDataSearchFolder());
            yield return new RemoveShortcut(args);

            // Receives the options folder and the local app data folder together as one array.
            yield return new RemoveMelrariaEmptyDirectories(new[] { InstallUtils.GetNonAdminOptionsFolder(), InstallUtils.GetLocalAppDataFolder() });
            yield return new UpdateInstalledRegistry(false, args);
            yield return new RemoveTempData();
            yield return new SelfDeleteFolder(
                InstallUtils.fullPathToBeDeleted(InstallUtils.GetInstallFolderNonAdmin()),
                CommunicationUtils.DataCollector.Version != "1.0.0.0");
        }

        /// <summary>
        /// Returns 0 when all steps complete, 1 when isCanceled reports true, and -1 after an
        /// InstallationException; other exception types are not caught here and reach the caller.
        /// </summary>
        internal static int StepExecuter(IEnumerable<IInstallationStep> procedure, IsCanceledHandler isCanceled, bool bInterruptOnReportError = true)
        {
            try
            {
                foreach (var step in procedure)
                {
                    // Checked after the foreach has already fetched the next step, so that step's
                    // constructor and any iterator code before its yield have run even when the
                    // run is canceled.
                    if (isCanceled())
                        return 1;
                    // Init and Report go through SafeCallInterruptable with the caller's flag,
                    // which is false for uninstall and component update and true by default
                    // otherwise.
                    InstallUtils.SafeCallInterruptable(bInterruptOnReportError, () => step.Init());
                    // Perform is called directly, so an InstallationException from it skips this
                    // step's Report and goes to the catch below.
                    step.Perform();
                    InstallUtils.SafeCallInterruptable(bInterruptOnReportError, () => step.Report());
                }
            }
            catch (InstallationException ex)
            {
                // The exception's own report is always made with false, whatever flag the caller
                // passed.
                InstallUtils.SafeCallInterruptable(false, () => ex.Report());
                return -1;
            }

            return 0;
        }

        internal static int RunInstallation(IsCanceledHandler isCanceled, params string[] args)
        {
            // The scenario is set before StepExecuter starts enumerating, so the procedure's steps
            // run with Install as the current scenario.
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Install;

            return StepExecuter(
                    GetInstallationProcedure(args),
                    isCanceled
            );
        }

        internal static int RunUninstall(IsCanceledHandler isCanceled, params string[] args)
        {
            // Uninstall is the one Run* method that sets the Uninstall scenario, and it passes
            // false as the interrupt flag to StepExecuter.
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Uninstall;

            return StepExecuter(
                    GetUnInstallationProcedure(args),
                    isCanceled,
                    false
            );
        }

        public static int RunUpdate(IsCanceledHandler isCanceled, params string[] args)
        {
            // Uses the default interrupt flag of true.
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Update;

            return StepExecuter(
                    GetUpdateProcedure(args),
                    isCanceled
            );
        }

        public static int RunComponentUpdate(IsCanceledHandler isCanceled, params string[] args)
        {
            // Shares the Update scenario with RunUpdate but passes false as the interrupt flag.
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Update;

            return StepExecuter(
                    GetComponentUpdateProcedure(args),
                    isCanceled,
                    false
            );
        }
    }
}
