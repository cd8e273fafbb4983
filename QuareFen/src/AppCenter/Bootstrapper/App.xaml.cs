/*
 * Runs the bootstrapper's WPF process. On startup it checks whether the installer package is
 * already present and, if not, installs it while showing a progress window. It then launches the
 * installed program with a launch-type argument and a tracking-id argument. Each outcome is
 * reported through AnalyticsHelper, and any failure becomes an ErrorType that picks a localized
 * message for an error dialog. The application shuts itself down once this sequence ends, so the
 * process lasts for one install-and-launch attempt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using QuareFen.Bootstrapper;
using QuareFen.AppCenter.Bootstrapper.Installations;
using QuareFen.AppCenter.Bootstrapper.ProcessManagement;
using QuareFen.AppCenter.Bootstrapper.ViewModels;
using QuareFen.AppCenter.Bootstrapper.Analytics;
using QuareFen.Logging;
using Sentry;
using AppResources = QuareFen.AppCenter.Bootstrapper.Properties.Resources;

namespace QuareFen.AppCenter.Bootstrapper
{
    public partial class App : Application
    {
        /// <summary>
        /// Outcome of OnStartup. Every value except NoError needs an entry in ErrorMessageTypeMap,
        /// because ShowErrorDialog indexes the map directly.
        /// </summary>
        private enum ErrorType
        {
            NoError,
            InstallationError,
            InstallerExecutionError,
            UserInterfaceError,
            UnauthorizedAccessError
        }

        private readonly InstallationsManager installationsManager;

        private readonly AnalyticsHelper analyticsHelper;

        private readonly PackageInfo mobiInstallerPackage = new PackageInfo("QuareFen.MobiInstaller", "com.quarefen.windows.appx.appcenter", "bvgb55c3tfatp");

        private readonly IReadOnlyDictionary<ErrorType, string> ErrorMessageTypeMap = new Dictionary<ErrorType, string>
        {
            { ErrorType.InstallationError, AppResources.InstallationError },
            {  ErrorType.InstallerExecutionError, AppResources.InstallerExecutionError },
            { ErrorType.UserInterfaceError, AppResources.UserInterfaceError },
            { ErrorType.UnauthorizedAccessError, AppResources.UnauthorizedAccessError }
        };

        public App(InstallationsManager installationsManager, AnalyticsHelper analyticsHelper)
        {
            this.installationsManager = installationsManager;
            this.analyticsHelper = analyticsHelper;
        }

        /// <summary>
        /// Declared async void as a WPF override. Control returns to the dispatcher at the first
        /// await and resumes on the UI thread, so the message loop started by Application.Run stays
        /// alive until Shutdown at the end. Only UnauthorizedAccessException is caught here.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var errorType = ErrorType.NoError;

            try
            {
                this.analyticsHelper.SendStartAnalytic();

                var isInstalled = this.installationsManager.IsPackageInstalled(this.mobiInstallerPackage);

                if (isInstalled)
                {
                    // When the package is already installed, the program is launched silently and
                    // a skip is reported instead of a success, with no wait for the launched
                    // program's window.
                    var launchArg = "--bootstrap_launch_type=" + (int) SetupLaunchType.Silent;
                    var trackingIdArg = "--bootstrap_tracking_id=" + Configuration.TrackingId;

                    var processExecutionResult = await new ExecutableRunner().RunMobiInstallerAsync(launchArg, trackingIdArg);

                    // A null result counts as a failure, and SendFailAnalytic then receives a null
                    // exception.
                    if (processExecutionResult?.Success ?? false)
                    {
                        this.analyticsHelper.SendSkipAnalytic();
                    } else
                    {
                        this.analyticsHelper.SendFailAnalytic(processExecutionResult?.Error);
                        errorType = ErrorType.InstallerExecutionError;
                    }
                }
                else
                {
                    // The progress window must open before installing. If it cannot, nothing is
                    // installed and the user gets the UI error message; the failure was already
                    // reported to analytics inside TryShowInstallationProgress.
                    var showInstallationProgress = TryShowInstallationProgress();

                    if (showInstallationProgress)
                    {
                        var installationResult = await this.installationsManager.Install(this.mobiInstallerPackage, CancellationToken.None);

                        isInstalled = installationResult.IsSuccessful;

                        if (isInstalled)
                        {
                            var launchArg = "--bootstrap_launch_type=" + (int)SetupLaunchType.Default;
                            var trackingIdArg = "--bootstrap_tracking_id=" + Configuration.TrackingId;

                            var processExecutionResult = await new ExecutableRunner().RunMobiInstallerAsync(launchArg, trackingIdArg);

                            if (processExecutionResult?.Success ?? false)
                            {
                                this.analyticsHelper.SendSuccessAnalytic();
                                // Keeps this process and its progress window alive until the named
                                // event is set or one minute passes.
                                WaitForAppCenterMainWindow();
                            }
                            else
                            {
                                this.analyticsHelper.SendFailAnalytic(processExecutionResult?.Error);
                                errorType = ErrorType.InstallerExecutionError;
                            }
                        } else
                        {
                            this.analyticsHelper.SendFailAnalytic(installationResult?.Error);
                            errorType = ErrorType.InstallationError;
                        }
                    } else
                    {
                        errorType = ErrorType.UserInterfaceError;
                    }
                }
            } catch (UnauthorizedAccessException ex)
            {
                errorType = ErrorType.UnauthorizedAccessError;
                Log.WriteError(nameof(OnStartup), ex.RecursiveMessageDump());
                SentrySdk.CaptureException(ex);
                SentrySdk.CaptureMessage("UnauthorizedAccessException has occurred.", SentryLevel.Error);
                this.analyticsHelper.SendFailAnalytic(ex);
            }

            if (errorType != ErrorType.NoError)
            {
                // Shown modally before Shutdown, so the user sees the message while the process is
                // still running.
                this.ShowErrorDialog(errorType);
            }

            this.Shutdown();
        }

        /// <summary>
        /// Creates the progress window, bound to a view model over the same InstallationsManager
        /// used for Install. Any exception is logged, sent to Sentry and to analytics, and turned
        /// into a false return.
        /// </summary>
        private bool TryShowInstallationProgress()
        {
            var wasShown = false;
            try
            {
                var mainWindow = new MainWindow();
                mainWindow.DataContext = new MainWindowViewModel(this.installationsManager);
                mainWindow.Show();
                wasShown = true;
            }
            catch (Exception ex)
            {
                Log.WriteError(nameof(TryShowInstallationProgress), ex.RecursiveMessageDump());
                SentrySdk.CaptureException(ex);
                this.analyticsHelper.SendFailAnalytic(ex);
            }

            return wasShown;
        }

        private void WaitForAppCenterMainWindow()
        {
            try
            {
                // Opens or creates a named manual-reset event shared across processes; if this
                // call creates it, it starts unsignaled. Another process setting it ends the wait.
                // A timeout is only logged and reported as a warning, so startup still finishes
                // normally.
                using var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, AppCenterConstants.MainWindowShownEventWaitHandleName);
                var eventReceived = eventWaitHandle.WaitOne(TimeSpan.FromMinutes(1));
                if (!eventReceived)
                {
                    var timeOutMessage = "Wait for AppCenter MainWindow timed out.";
                    Log.WriteError(nameof(WaitForAppCenterMainWindow), timeOutMessage);
                    SentrySdk.CaptureMessage(timeOutMessage, SentryLevel.Warning);
                }
            } catch (AbandonedMutexException)
            {

            } catch (Exception ex)
            {
                Log.WriteError(nameof(WaitForAppCenterMainWindow), ex.RecursiveMessageDump());
                SentrySdk.CaptureException(ex);
            }
        }

        /// <summary>
        /// Parents the box to the main window when one exists, so it stays on top of it. Otherwise
        /// the box is shown unowned, for example when the progress window never opened.
        /// </summary>
        private void ShowErrorDialog(ErrorType errorType)
        {
            var title = "Error";
            var message = this.ErrorMessageTypeMap[errorType];

            if (Application.Current.MainWindow != null)
            {
                MessageBox.Show(Application.Current.MainWindow, message, title);
            } else
            {
                MessageBox.Show(message, title);
            }
        }
    }
}
