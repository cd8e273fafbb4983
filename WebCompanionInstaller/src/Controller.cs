/*
 * Builds the ordered steps for installation, full update, component update, uninstallation and Web
 * Protection enabling as lazy sequences of IInstallationStep objects, then runs one chosen
 * sequence. Each Run method sets CommunicationUtils.CurrentScenario, gets the sequence from its
 * Get...Procedure iterator and hands it to StepExecuter. StepExecuter pulls one step at a time,
 * checks for cancellation, then calls Init, Perform and Report in that order. Because the
 * procedures are iterators, their setup code and every if condition run only when StepExecuter
 * reaches them, after all earlier steps have finished. The static fields IsUpdate, bPreProd,
 * bAsUser and username are written by some of the procedures and read by StepExecuter when it
 * restarts WebCompanion.exe after an InstallationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using WebCompanionInstaller.AppCore;
using WebCompanionInstaller.Exception;
using WebCompanionInstaller.Utils;
using System.Diagnostics;

namespace WebCompanionInstaller
{
    static class Controller
    {
        /// <summary>
        /// StepExecuter polls this before each step; returning true ends the run with result 1.
        /// </summary>
        internal delegate bool IsCanceledHandler();

        /// <summary>
        /// Set to true by the update and Web Protection procedures once their enumeration starts;
        /// when it is true, StepExecuter launches WebCompanion.exe again after an
        /// InstallationException.
        /// </summary>
        internal static bool IsUpdate = false;
        /// <summary>
        /// Set from the preprod switch by every procedure except uninstallation, and passed as
        /// preprod to each RunWebCompanion step, including the restart in StepExecuter.
        /// </summary>
        internal static bool bPreProd = false;
        /// <summary>
        /// True when the owner name of the current process contains one of the system account
        /// spellings tested below; passed as AsUser to launch steps and to the restart in
        /// StepExecuter.
        /// </summary>
        internal static bool bAsUser = false;
        /// <summary>
        /// Holds the value of the username argument, or empty when that switch is absent; passed as
        /// UserName to the post-update launch and to the restart.
        /// </summary>
        internal static string username = string.Empty;

        internal static IEnumerable<IInstallationStep> GetUpdateProcedure(params string[] args)
        {
            // This runs on the first MoveNext, inside StepExecuter's try, so the flag is already
            // set if any later step throws.
            Controller.IsUpdate = true;

            string installedDate = null;

            var tempFolder = Path.GetTempPath();

            // Progress reporting is set up with a count of 16 before any step object is created.
            CommunicationUtils.InitProgressCounter(16, "Preparing for upgrading Web Companion");

            var owner = ProcessAsUser.GetProcessOwner(Process.GetCurrentProcess().Id).ToLower();
            // The owner name is lower-cased so the Contains checks ignore case; for example, an
            // owner of NT AUTHORITY\SYSTEM becomes nt authority\system, matches "system" and sets
            // bAsUser to true, while a name containing none of the four spellings leaves it false.
            bAsUser = owner.Contains("system") || owner.Contains("système") || owner.Contains("sistema") || owner.Contains("система");

            Trace.WriteLine("WebCompanionInstaller owner=" + owner);
            Trace.WriteLine("AsUser=" + bAsUser);

            var cmdArgs = new CmdLineArgs(args);
            Controller.bPreProd = cmdArgs.CheckArg("preprod");

            // username is cleared first, so a value from an earlier run in the same process does
            // not carry over when the switch is missing.
            username = string.Empty;
            if (cmdArgs.CheckArg("username"))
            {
                username = cmdArgs.GetArgValue("username");
            }

            yield return new GetFeatureFlagDataStep(args);

            // Both conditions are evaluated only when enumeration reaches this point. The existing
            // service gets an UpdateBitDefenderService step with true here, and a second one with
            // false further down.
            if (ServiceUtils.isServiceExist("DCIService") && CommunicationUtils.ServiceDataCollector.IsWebProtection)
            {
                yield return new UpdateBitDefenderService(
                       InstallUtils.GetServiceRunFolder(), true, args);   //1
            }

            yield return new UpdatePrerequisiteStep(args);  //2
            yield return new GenerateInstallMachineIds(args);   //3
            yield return new StopProcess(InstallUtils.WcProcessName);   //4

            // This uses a TimeSpan of ten minutes and a count of 10, against two minutes and 4 for
            // a fresh install. The Validator lambda gives the step a way to pass each downloaded
            // url and file path to ZipUtils.IsZipValid.
            yield return new DownloadStep(false, tempFolder, TimeSpan.FromMinutes(10), 10, args)    //6
            {
                Validator = (string url, string filePath) =>
                {
                    return ZipUtils.IsZipValid(url, filePath);
                }
            };

            // The IE search service is removed before the new package is unzipped over the install
            // folder; it is installed and started again further down.
            yield return new UnInstallService(InstallIeSearchService.ServiceName, InstallIeSearchService.ExeName, true);  //7

            // Expects the archive as WebCompanion.zip in the same temp folder that was given to
            // the download step.
            yield return new UnzipStep(Path.Combine(tempFolder, "WebCompanion.zip"), InstallUtils.GetInstallFolder());   //8

            yield return new CreateConfigFile(args);    //9

            //migration of firefox entry from registry to json storage config before remove the registry keys
            yield return new ChangePlatformInfoFileStep(args);  //10

            if (CommunicationUtils.ServiceDataCollector.IsWebProtection)
                yield return new SaveWPPathToRegistry(false, args); //11

            yield return new SaveFirefoxPathToRegistry(false, args);    //12


            // The Installed callback writes into the local installedDate. The next step is built
            // only after this one has been initialized, performed and reported, so a value
            // delivered through the callback during those calls is already present when
            // UninstallInfoStep reads it below.
            yield return new RemoveUninstallInfoStep(new string[] { })
            {
                Installed = str => installedDate = str  //13
            };

            yield return new UninstallInfoStep(new string[] { })
            {
                InstalledDate = installedDate   //14
            };

            // The VPN check runs again before the VPN service install below, so each check sees
            // the state left by the steps before it.
            if (InstallUtils.CheckIfVPNServiceExists())
                yield return new InstallVPNDrivers(false); //15

            yield return new InstallIeSearchService(InstallUtils.GetWcRunFolder());    //16

            yield return new ExecuteCommandStep("sc.exe", "start", InstallIeSearchService.ServiceName)    //17
            {
                HideWindow = true
            };

            if (InstallUtils.CheckIfVPNServiceExists())
            {
                yield return new InstallVPNService(InstallUtils.GetWcRunFolder());  //18 
                yield return new ExecuteCommandStep("sc.exe", "start", InstallVPNService.ServiceName)   //19
                {
                    HideWindow = true
                };
            }

            //if there is no appdata copied from uninstall, still need to try (wcpro to wc)
            if (CommunicationUtils.ServiceDataCollector.IsWebProtection)
            {
                // Evaluated after all previous steps have run. If DCIService exists, it is
                // updated. Otherwise the service is installed, and blacklist, notification
                // blacklist and whitelist steps are added with false.
                if (ServiceUtils.isServiceExist("DCIService"))
                {
                    yield return new UpdateBitDefenderService(
                       InstallUtils.GetServiceRunFolder(), false, args);   //20
                }
                else
                {
                    yield return new InstallBitDefenderService(
                    InstallUtils.GetServiceRunFolder(), false, args);    //21

                    //if there is no blacklist copied from uninstall, post install will install a new blacklist file     //23
                    yield return new CreateBlacklistFileStep(false);

                    yield return new CreateNotificationBlacklistFileStep(false);

                    //if there is no whitelist copied from uninstall, post install will install a new whitelist file     //25
                    yield return new CreateWhitelistFileStep(false);
                }
            }

            yield return new SaveDeepLinkingRegistry(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"));  //26


            // The first launch sets no WaitForExit, so it keeps the step's default. The second
            // launch below sets WaitForExit to false and passes AsUser and UserName.
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"))  //27
            {
                silent = true,
                preprod = Controller.bPreProd,
                update = true,
                InitMessage = "Applying update for distributed components..."
            };

            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"), "")    //28
            {
                preprod = Controller.bPreProd,
                AsUser = Controller.bAsUser,
                afterupdate = true,
                WaitForExit = false,
                UserName = username,
                InitMessage = "Launching WC after update..."
            };

            // Reached only when no earlier step threw, so success is reported last.
            yield return new ReportInstallationResultStep(    //29
                ReportInstallationResultStep.InstallState.Ok
                );
        }

        /// <summary>
        /// Unpacks only the search module package into the run folder instead of the full
        /// WebCompanion.zip. It never sets IsUpdate, so a failure here does not trigger the restart
        /// in StepExecuter.
        /// </summary>
        internal static IEnumerable<IInstallationStep> GetComponentUpdateProcedure(params string[] args)
        {
            var tempFolder = Path.GetTempPath();

            CommunicationUtils.InitProgressCounter(7, "Preparing for upgrading component of Web Companion");

            var owner = ProcessAsUser.GetProcessOwner(Process.GetCurrentProcess().Id).ToLower();
            // This local bAsUser, and the local username below, hide the static fields of the same
            // names. They reach only this procedure's launch step, and the static fields keep
            // whatever values they already had.
            var bAsUser = owner.Contains("system") || owner.Contains("système") || owner.Contains("sistema") || owner.Contains("система");

            Trace.WriteLine("WebCompanionInstaller owner=" + owner);
            Trace.WriteLine("AsUser=" + bAsUser);

            var cmdArgs = new CmdLineArgs(args);
            Controller.bPreProd = cmdArgs.CheckArg("preprod");
            string username = string.Empty;
            if (cmdArgs.CheckArg("username"))
            {
                username = cmdArgs.GetArgValue("username");
            }

            yield return new GetFeatureFlagDataStep(args);

            yield return new GenerateInstallMachineIds(args);   //1

            yield return new StopProcess(InstallUtils.WcProcessName);   //2

            yield return new DownloadStep(false, tempFolder, TimeSpan.FromMinutes(10), 10, args)    //3
            {
                Validator = (string url, string filePath) =>
                {
                    return ZipUtils.IsZipValid(url, filePath);
                }
            };

            // The archive name comes from InstallUtils.SearchModulePackageName and goes into the
            // run folder, not the install folder used by the full update.
            yield return new UnzipStep(Path.Combine(tempFolder, InstallUtils.SearchModulePackageName), InstallUtils.GetWcRunFolder());  //4

            // The only launch in this procedure: silent, with componentupdate set, and it does not
            // wait for the process to exit.
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"), "")  //5
            {
                silent = true,
                preprod = Controller.bPreProd,
                componentupdate = true,
                AsUser = bAsUser,
                WaitForExit = false,
                UserName = username,
                InitMessage = "Launching WC after update..."
            };

            yield return new ReportInstallationResultStep(    //6
                ReportInstallationResultStep.InstallState.Ok
                );
        }

        internal static IEnumerable<IInstallationStep> GetUnInstallationProcedure(params string[] args)
        {
            // Progress uses a count of 16. Steps run in this order: stop the application, remove
            // services and drivers, then app-data and program-data folders, shortcuts and registry
            // entries, and finally the install folder.
            CommunicationUtils.InitProgressCounter(16, "Preparing for removing Web Companion");

            var cmdArgs = new CmdLineArgs(args);

            yield return new GenerateInstallMachineIds(args);   //1

            yield return new StopProcess(InstallUtils.WcProcessName);                //2

            // When Web Protection is installed, InstallBitDefenderService receives true, marked in
            // the call as uninstallation.
            if (InstallUtils.CheckIfWebProtectionInstalled())
            {
                yield return new InstallBitDefenderService(
                       InstallUtils.GetServiceRunFolder(), /*Uninstallation*/ true, args);  //3
            }

            yield return new UnInstallService(InstallIeSearchService.ServiceName, InstallIeSearchService.ExeName, true);   //4

            if (InstallUtils.CheckIfVPNServiceExists())
            {
                yield return new UnInstallService(InstallVPNService.ServiceName, InstallVPNService.ExeName, true);    //5
                yield return new InstallVPNDrivers(/*uninstallation*/ true);   //6
            }

            // Both calls pass the local app-data folder, with a different folder name each time:
            // first the process name, then the search folder name.
            yield return new RemoveAppdataFolder(InstallUtils.GetLocalAppDataFolder(), InstallUtils.WcProcessName); //7  //Roaming/Local
            yield return new RemoveAppdataFolder(InstallUtils.GetLocalAppDataFolder(), InstallUtils.SearchFolderName);  //8

            yield return new RemoveFolder(InstallUtils.GetLocalAppDataWCFolder());  //9
            yield return new RemoveFolder(InstallUtils.GetRoamingAppDataWCFolder());  //10

            yield return new RemoveShortcut(new string[] { });  //11

            yield return new RemoveFolder(InstallUtils.GetWCProgramDataFolder()); //12

            yield return new RemoveFolder(InstallUtils.GetSearchProgramDataFolder()); //13

            //remove melraria empty directories
            yield return new RemoveMelrariaEmptyDirectories(new[] 
            { 
                InstallUtils.GetMelrariaProgramDataFolder(), 
                InstallUtils.GetRoamingAppDataMelrariaFolder(), 
                InstallUtils.GetLocalAppDataFolder()
            });                     //14

            // Passes false, while installation passes true to the same step.
            yield return new UpdateInstalledRegistry(false, args);  //15

            //remove uninstallinfo step
            yield return new RemoveUninstallInfoStep(args); //16

            // Directory.Exists runs only when enumeration gets here, after the earlier removal
            // steps. This second BitDefender step is added only if the service run folder is still
            // on disk at that moment.
            if (Directory.Exists(InstallUtils.GetServiceRunFolder()))
            {
                yield return new InstallBitDefenderService(InstallUtils.GetServiceRunFolder(),/*Uninstallation*/ true, args);  //17
            }

            // The result is reported before temp data, registry entries and the install folder are
            // removed.
            yield return new ReportUnInstallationResultStep(ReportUnInstallationResultStep.UnInstallState.Ok); //18
            yield return new RemoveTempData();  //19

            yield return new RemoveRegistry();  //20
            yield return new RemoveDeepLinkingRegistry();   //21

            // Placed last, so every other step has finished before the install folder is passed to
            // SelfDeleteFolder.
            yield return new SelfDeleteFolder(
                InstallUtils.fullPathToBeDeleted(InstallUtils.GetInstallFolder()), 
                CommunicationUtils.DataCollector.Version != "1.0.0.0" //don't delete folder for 1st version, that would remove the files where uninstaller is running  //22
            );
        }

        internal static IEnumerable<IInstallationStep> GetInstallationProcedure(params string[] args)
        {
            var tempFolder = Path.GetTempPath();

            // Progress uses a count of 15. All command-line switches are read before the first
            // step is yielded.
            CommunicationUtils.InitProgressCounter(15, "Preparing for installing Web Companion");

            var cmdArgs = new CmdLineArgs(args);

            // Each CheckArg call is a presence test for a switch. geo is read with GetArgValue
            // only when its switch is present; otherwise it stays empty.
            var silent = cmdArgs.CheckArg("silent");
            var chromesearch = cmdArgs.CheckArg("chromesearch");
            var searchenbl = cmdArgs.CheckArg("searchenbl");
            Controller.bPreProd = cmdArgs.CheckArg("preprod");
            var runbundle = cmdArgs.CheckArg("runbundle");

            string geo = String.Empty;
            var featureassistant = cmdArgs.CheckArg("featureassistant");     //if command line has /featureassistant that means we want to check for updates so launch with that parameter

            var staging = cmdArgs.CheckArg("staging");

            if (cmdArgs.CheckArg("geo"))
            {
                geo = cmdArgs.GetArgValue("geo");
            }

            // Any one of these five switches is enough to add the thank-you page step near the
            // end.
            var thankyou = cmdArgs.CheckArg("thankyou");
            var tyff = cmdArgs.CheckArg("tyff");
            var tyie = cmdArgs.CheckArg("tyie");
            var tych = cmdArgs.CheckArg("tych");
            var tyed = cmdArgs.CheckArg("tyed");

            yield return new GenerateInstallMachineIds(args);   //1
            yield return new PrerequisitesStep();   //2
            yield return new GetFeatureFlagDataStep(args);

            // Uses two minutes and a count of 4, smaller than the ten minutes and 10 used by the
            // update and Web Protection procedures.
            yield return new DownloadStep(false, tempFolder, TimeSpan.FromMinutes(2), 4, args)    //3
            {
                Validator = (string url, string filePath) =>
                {
                    return ZipUtils.IsZipValid(url, filePath);
                }
            };

            yield return new UnzipStep(Path.Combine(tempFolder, "WebCompanion.zip"), InstallUtils.GetInstallFolder());  //4
            yield return new InstallIeSearchService(InstallUtils.GetWcRunFolder());    //5

            yield return new ExecuteCommandStep("sc.exe", "start", InstallIeSearchService.ServiceName)    //6
            {
                HideWindow = true
            };

            // Web Protection file steps receive true here, whereas the full update passes false
            // when it installs the service.
            if (CommunicationUtils.ServiceDataCollector.IsWebProtection)
            {
                yield return new InstallBitDefenderService(
                       InstallUtils.GetServiceRunFolder(),/*Uninstallation*/false, args);   //7

                yield return new CreateBlacklistFileStep(true); //8

                yield return new CreateNotificationBlacklistFileStep(true);   //9

                yield return new CreateWhitelistFileStep(true); //10
            }

            // With runbundle, the bundle uninstall step takes the place of the normal
            // uninstall-info step; exactly one of the two is added.
            if (runbundle)
            {
                yield return new UninstallByBundleStep(args);   //11
            }
            else
            {
                yield return new UninstallInfoStep(args);    //11
            }

            yield return new CreatePartnerFileStep(args);   //12

            yield return new CreatePlatformInfoFileStep(args);  //13
            yield return new CreateLanguageFileStep(args);  //14
            yield return new CreateTrustedSites();  //15

            yield return new SaveFirefoxPathToRegistry(true, args); //16

            yield return new SaveStagingStateToRegistry(staging, args); //17

            // Passes true with an empty argument array rather than the command-line args.
            yield return new UpdateInstalledRegistry(true, new string[] { });  //18

            //change for 'Save the necessary revert data to ddg registry before launching WC'

            yield return new SaveRevertSettingsInfo(args);  //19

            //remove temp data in case we are running after bundle uninstall, ..etc
            yield return new RemoveTempData();

            yield return new SaveDeepLinkingRegistry(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"));  //20

            // The first launch carries the install-time choices geo, chromesearch and searchenbl.
            // The second launch below starts the application with afterinstall and
            // featureassistant and does not wait for it to exit.
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"))    //21
            {
                silent = silent,
                preprod = Controller.bPreProd,
                install = true,
                geo = geo,
                chromesearch = chromesearch,
                searchenbl = searchenbl,
                InitMessage = "Applying Selected Configuration ..."
            };

            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"))    //22
            {
                silent = silent,
                preprod = Controller.bPreProd,
                afterinstall = true,
                featureassistant = featureassistant,
                WaitForExit = false,
                InitMessage = "Launching WC after install ..."
            };

            //do this after we have the information form the pid test like partner..etc
            if (thankyou || tyff || tyie || tych || tyed)
            {
                // The five switches are OR-ed, so for example a command line with only the tych
                // switch still adds this step.
                yield return new LaunchThankYouPageStep(args);   //23
            }

            // Added only after every earlier step has completed without an InstallationException.
            yield return new ReportInstallationResultStep(    //24
                ReportInstallationResultStep.InstallState.Ok
                );
        }

        internal static IEnumerable<IInstallationStep> GetEnableWPProcedure(params string[] args)
        {
            // The application is stopped below, so a failure restarts it as after an update.
            Controller.IsUpdate = true;

            var tempFolder = Path.GetTempPath();

            // Progress uses a count of 15. The owner test and argument reading match the full
            // update and write the same static fields, so a restart after a failure uses these
            // values.
            CommunicationUtils.InitProgressCounter(15, "Preparing for enabling Web Protection");

            var owner = ProcessAsUser.GetProcessOwner(Process.GetCurrentProcess().Id).ToLower();
            bAsUser = owner.Contains("system") || owner.Contains("système") || owner.Contains("sistema") || owner.Contains("система");

            Trace.WriteLine("WebCompanionInstaller owner=" + owner);
            Trace.WriteLine("AsUser=" + bAsUser);

            var cmdArgs = new CmdLineArgs(args);
            Controller.bPreProd = cmdArgs.CheckArg("preprod");
            username = string.Empty;
            if (cmdArgs.CheckArg("username"))
            {
                username = cmdArgs.GetArgValue("username");
            }

            // The application is stopped first, before its option files are copied and its
            // app-data folders are removed.
            yield return new StopProcess(InstallUtils.WcProcessName);   //1
            yield return new UpdatePrerequisiteStep(args);  //2
            yield return new GetFeatureFlagDataStep(args);

            // These four FileCopyStep steps copy option files from the app-data options folder
            // into the options folder. They come before the app-data removal steps further down.
            yield return new FileCopyStep(Path.Combine(InstallUtils.GetAppDataOptionsFolder(), "Language.txt"), Path.Combine(InstallUtils.GetOptionsFolder(), "Language.txt"));  //3

            yield return new FileCopyStep(Path.Combine(InstallUtils.GetAppDataOptionsFolder(), "Statistics.txt"), Path.Combine(InstallUtils.GetOptionsFolder(), "Statistics.txt"));   //4

            yield return new FileCopyStep(Path.Combine(InstallUtils.GetAppDataOptionsFolder(), "install.txt"), Path.Combine(InstallUtils.GetOptionsFolder(), "install.txt"));   //5

            yield return new FileCopyStep(Path.Combine(InstallUtils.GetAppDataOptionsFolder(), "ServicePartnerInfo.txt"), Path.Combine(InstallUtils.GetOptionsFolder(), "ServicePartnerInfo.txt")); //6

            yield return new CreatePartnerFileStep(args);   //7
            yield return new CreatePlatformInfoFileStep(args);  //8
            yield return new RemoveUninstallInfoStep(args); //9

            //no installed date at the moment, but enable has to run only for new installs
            yield return new RemoveAppdataFolder(InstallUtils.GetLocalAppDataFolder(), InstallUtils.WcProcessName); //10  //Roaming/Local

            yield return new RemoveFolder(InstallUtils.GetRoamingAppDataWCFolder());  //11

            yield return new RemoveShortcut(new string[] { });  //12

            // Only the roaming Melraria folder and the local app-data folder are passed here,
            // whereas uninstallation also passes the Melraria program-data folder.
            yield return new RemoveMelrariaEmptyDirectories(new[] { InstallUtils.GetRoamingAppDataMelrariaFolder(), InstallUtils.GetLocalAppDataFolder() });

            yield return new ReplaceRegistryLocationStep(); //14

            yield return new DownloadStep(false, tempFolder, TimeSpan.FromMinutes(10), 10, args)    //15
            {
                Validator = (string url, string filePath) =>
                {
                    return ZipUtils.IsZipValid(url, filePath);
                }
            };

            yield return new UnzipStep(Path.Combine(tempFolder, "WebCompanion.zip"), InstallUtils.GetInstallFolder());   //16

            yield return new InstallIeSearchService(InstallUtils.GetWcRunFolder());    //17

            yield return new ExecuteCommandStep("sc.exe", "start", InstallIeSearchService.ServiceName)   //18
            {
                HideWindow = true
            };

            // Web Protection file steps receive true here, as in a fresh install.
            if (CommunicationUtils.ServiceDataCollector.IsWebProtection)
            {
                yield return new InstallBitDefenderService(
                       InstallUtils.GetServiceRunFolder(), false, args);    //19

                yield return new CreateBlacklistFileStep(true);    //20

                yield return new CreateNotificationBlacklistFileStep(true);

                yield return new CreateWhitelistFileStep(true); //22
            }

            // Uninstall info is written again after the earlier RemoveUninstallInfoStep in this
            // procedure removed the old entry.
            yield return new UninstallInfoStep(args); //23

            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"))    //24
            {
                silent = true,
                preprod = Controller.bPreProd,
                update = true,
                InitMessage = "Applying update for distributed components..."
            };

            // The final launch does not wait for exit and uses the static bAsUser and username set
            // above.
            yield return new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"), "")    //25
            {
                preprod = Controller.bPreProd,
                AsUser = bAsUser,
                afterupdate = true,
                WaitForExit = false,
                UserName = username,
                InitMessage = "Launching WC after update..."
            };

            yield return new ReportInstallationResultStep(    //26
                ReportInstallationResultStep.InstallState.Ok
                );
        }

        /// <summary>
        /// Returns 0 when every step finished, 1 when isCanceled returned true before a step, and
        /// -1 when an InstallationException was thrown. Enumeration happens inside the try, so an
        /// InstallationException from a procedure's own setup code is handled the same way. Other
        /// exception types are not caught here and reach the caller.
        /// </summary>
        internal static int StepExecuter(IEnumerable<IInstallationStep> procedure, IsCanceledHandler isCanceled, bool bInterruptOnReportError = true)
        {
            try
            {
                foreach (var step in procedure)
                {
                    // Cancellation is checked only between steps. A step already in Perform runs
                    // to its end, and steps already done are not undone by this method.
                    if (isCanceled())
                        return 1;

                    // Init and Report go through SafeCallInterruptable with
                    // bInterruptOnReportError, which every Run method here sets to false. Perform
                    // is called directly, so its InstallationException reaches the catch below.
                    InstallUtils.SafeCallInterruptable(
                            bInterruptOnReportError,
                            () => { step.Init(); }
                        );

                    step.Perform();

                    InstallUtils.SafeCallInterruptable(
                            bInterruptOnReportError,
                            () => { step.Report(); }
                        );
                }
            }
            catch (InstallationException ie)
            {
                // The exception reports itself through SafeCallInterruptable with the interrupt
                // flag false.
                InstallUtils.SafeCallInterruptable(false, () => { ie.Report(); });

                //Rerun wc if we are in an upgrade scenario - in enableWP if we warn the user and he cancels we would be stuck without wc running
                if (Controller.IsUpdate)
                {
                    // The restart step is built and performed directly, without Init or Report,
                    // and does not wait for exit. It reads the static bPreProd, bAsUser and
                    // username left by the procedure that failed.
                    InstallUtils.SafeCallInterruptable(false, () =>
                    {
                        new RunWebCompanion(Path.Combine(InstallUtils.GetWcRunFolder(), "WebCompanion.exe"))
                        {
                            silent = true,
                            preprod = Controller.bPreProd,
                            restart = true,
                            AsUser = bAsUser,
                            WaitForExit = false,
                            UserName = username,
                            InitMessage = "Restarting webcompanion after update fail..."
                        }.Perform();
                    });
                }

                return -1;
            }

            // Also returned for an empty procedure, since the loop body never runs.
            return 0;
        }

        internal static int RunUninstall(IsCanceledHandler isCanceled, params string[] args)
        {
            // Each Run method sets CurrentScenario before the lazy procedure is enumerated, and
            // passes false for bInterruptOnReportError.
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Uninstall;
            return Controller.StepExecuter(Controller.GetUnInstallationProcedure(args), isCanceled, false);
        }

        internal static int RunInstallation(IsCanceledHandler isCanceled, params string[] args)
        {
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Install;
            return Controller.StepExecuter(Controller.GetInstallationProcedure(args), isCanceled, false);
        }

        public static int RunUpdate(IsCanceledHandler isCanceled, params string[] args)
        {
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Update;
            return Controller.StepExecuter(Controller.GetUpdateProcedure(args), isCanceled, false);
        }

        public static int RunComponentUpdate(IsCanceledHandler isCanceled, params string[] args)
        {
            // Component update runs under the Update scenario, the same as a full update.
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Update;
            return Controller.StepExecuter(Controller.GetComponentUpdateProcedure(args), isCanceled, false);
        }

        public static int RunEnableWP(IsCanceledHandler isCanceled, params string[] args)
        {
            // Enabling Web Protection runs under the Install scenario, although its procedure sets
            // IsUpdate.
            CommunicationUtils.CurrentScenario = CommunicationUtils.Scenarion.Install;
            return Controller.StepExecuter(Controller.GetEnableWPProcedure(args), isCanceled, false);
        }
    }
}
