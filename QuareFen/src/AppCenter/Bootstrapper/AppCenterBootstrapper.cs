/*
 * Builds the bootstrapper's object graph by hand and runs the WPF App. Run logs the OS and the
 * installed .NET Framework release, and assembles the test-environment, update-uri and download
 * services for the InstallationsManager. It fills Configuration.InstallerConfiguration from the
 * executable payload or from defaults, then creates the analytics client from that data and
 * disposes it once App.Run returns. Handlers attached here log unhandled exceptions from the
 * AppDomain, unobserved tasks and the WPF dispatcher, and send them to Sentry.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Threading;
using GoogleAnalyticsMinimalCode;
using Microsoft.Win32;
using QuareFen.AppCenter.Bootstrapper.Installations;
using QuareFen.Configuration;
using QuareFen.Configuration.Installer;
using QuareFen.Constants;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Logging;
using QuareFen.Packages;
using QuareFen.Windows;
using Sentry;

namespace QuareFen.AppCenter.Bootstrapper
{
    class AppCenterBootstrapper
    {
        private readonly Assembly executingAssembly;

        /// <summary>
        /// The process-wide exception handlers are attached before Run is called, so failures
        /// during setup are also reported.
        /// </summary>
        public AppCenterBootstrapper()
        {
            this.executingAssembly = Assembly.GetExecutingAssembly();

            AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += this.TaskScheduler_UnobservedTaskException;
        }

        /// <summary>
        /// Returns the value of the assembly-level attribute T. It throws InvalidOperationException
        /// when the attribute is absent or its value is empty or whitespace.
        /// </summary>
        private string ReadValue<T>() where T : ValueAttribute
        {
            var assemblyAttribute = this.executingAssembly.GetCustomAttribute<T>();

            if (assemblyAttribute == null)
            {
                throw new InvalidOperationException("Required attribute " + typeof(T).Name + " not found");
            }

            if (string.IsNullOrWhiteSpace(assemblyAttribute.Value))
            {
                throw new InvalidOperationException("Required attribute " + typeof(T).Name + " FileName is not set.");
            }

            return assemblyAttribute.Value;
        }

        public void Run(string[] args)
        {
            Log.WriteRelease(nameof(AppCenterBootstrapper), nameof(AppCenterBootstrapper) + " started.");
            Log.WriteRelease(nameof(AppCenterBootstrapper), Environment.OSVersion.ToString());

            if (TryFindInstalledNetFrameworkVersion(out var installedNetFrameworkReleaseKey))
            {
                Log.WriteRelease(nameof(AppCenterBootstrapper), $".NET Framework Registry Release Key Value: {installedNetFrameworkReleaseKey}");
                Log.WriteRelease(nameof(AppCenterBootstrapper), ".NET Framework " + this.ConvertReleaseKeyToVersion(installedNetFrameworkReleaseKey) + " is installed");
            } else
            {
                Log.WriteRelease(nameof(AppCenterBootstrapper), $"Unable to read .NET Framework Release key from Registry");
            }

            ILogger logger = new MobiInstallerLogger();
            IDeploymentContext deploymentContext = new DeploymentContext();

            var testConfigurationPath = TestConfigurationPathProvider.GetConfigurationPath(deploymentContext.DeploymentType);

            IXDocumentLoader xDocumentLoader = new XDocumentLoader(logger);
            IXDocumentProvider xDocumentProvider = new ReloadingXDocumentProvider(xDocumentLoader, testConfigurationPath);
            var testConfiguration = new TestConfiguration(xDocumentProvider);
            IEnvironmentContext testContext = new EnvironmentContext(testConfiguration);
            IUpdateChannelTypeProvider updateChannelTypeProvider = new UpdateChannelTypeProvider(ProductNames.AppCenter);
            IUpdateUriProvider updateUriProvider = new UpdateUriProvider(testContext, updateChannelTypeProvider);

            // Order matters here. Test-config overrides are applied first.
            // InstallConfigurationUpdater then sets InstallerConfiguration, which both the
            // analytics client and AnalyticsHelper below read.
            var configuration = new Configuration();
            configuration = new TestConfigConfigurationUpdater().Update(configuration);

            var defaultInstallConfigurationDataGenerator =
                new DefaultInstallConfigurationDataGenerator(InstallConfigurationDataConstants.AppCenterBootstrapperDefaultProductModulesPair);
            // Store for the chosen install data, backed by a fixed file path. It gets its own
            // default generator instance, separate from the one handed to the manager.
            var installConfigurationDataStore = new FileInstallConfigurationDataStore(logger, defaultInstallConfigurationDataGenerator,
                FilePathConstants.InstallConfigurationDataFilePath);

            var installConfigurationManager = new InstallConfigurationManager(
                logger,
                new JsonInstallConfigurationDataSource(logger, configuration),
                installConfigurationDataStore,
                new DefaultInstallConfigurationDataGenerator(InstallConfigurationDataConstants.AppCenterBootstrapperDefaultProductModulesPair)
            );

            configuration = new InstallConfigurationUpdater().Update(configuration, installConfigurationManager);

            IAppInstallerDownloader downloader = new AppInstallerDownloader("QuareFen-InstallerBootstrapper/1.0");
            InstallationsManager installationsManager = new InstallationsManager(logger, updateUriProvider, downloader);

            AnalyticsClientFactory analyticsClientFactory = new AnalyticsClientFactory(logger, testContext, testConfiguration);

            var analyticsClient = analyticsClientFactory.CreateAnalyticsClient(configuration.InstallerConfiguration);

            // The finally block disposes the analytics client even if building or running the App
            // throws.
            try
            {
                // Errors raised by the analytics client are logged and sent to Sentry.
                analyticsClient.OnError += (s, ex) =>
                {
                    Log.WriteError(nameof(Program), ex.RecursiveMessageDump());
                    SentrySdk.CaptureException(ex);
                };

                AnalyticsHelper analyticsHelper = new AnalyticsHelper(analyticsClient, configuration.InstallerConfiguration);

                App app = new App(installationsManager, analyticsHelper);
                app.InitializeComponent();
                app.DispatcherUnhandledException += this.App_DispatcherUnhandledException;
                // Blocks in the WPF message loop until App calls Shutdown at the end of OnStartup.
                app.Run();
            }
            finally
            {
                analyticsClient?.Dispose();
            }
        }

        /// <summary>
        /// Maps a Release registry value to a version label by testing thresholds from newest to
        /// oldest, so the first bound the key meets wins. For example, 461814 fails the 528040 test
        /// but passes 461808, giving "4.7.2". Keys below 378389, including the 0 left by a failed
        /// lookup, give the fallback text.
        /// </summary>
        private string ConvertReleaseKeyToVersion(int releaseKey)
        {
            if (releaseKey >= 528040)
                return "4.8 or later";
            if (releaseKey >= 461808)
                return "4.7.2";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5";

            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return "No 4.5 or later version detected";
        }

        /// <summary>
        /// Reads the Release value under the v4 Full setup key in HKLM. It returns false with
        /// version 0 when the key or value is missing or when reading throws. A value that is not a
        /// boxed int makes the cast throw, and that exception is caught and only logged.
        /// </summary>
        private bool TryFindInstalledNetFrameworkVersion(out int version)
        {
            version = 0;

            try
            {
                using var ndpKey =
                        Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\");

                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    version = (int)ndpKey.GetValue("Release");
                    return true;
                }
            } catch (Exception e)
            {
                Log.WriteError(nameof(AppCenterBootstrapper), e.RecursiveMessageDump());
            }

            return false;
        }

        /// <summary>
        /// ExceptionObject may be any object, not only an Exception. Such values are logged through
        /// ToString and sent to Sentry as an Info message.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                Log.WriteError(nameof(App), exception.RecursiveMessageDump());
                SentrySdk.CaptureException(exception);
            } else
            {
                Log.WriteError(nameof(App), e.ExceptionObject.ToString());
                SentrySdk.CaptureMessage(e.ExceptionObject.ToString(), SentryLevel.Info);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.WriteError(nameof(AppCenterBootstrapper), e.Exception.RecursiveMessageDump());
            SentrySdk.CaptureException(e.Exception);
        }

        /// <summary>
        /// Handled is left unset, so WPF still treats the exception as unhandled after it is
        /// reported.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.WriteError(nameof(AppCenterBootstrapper), e.Exception.RecursiveMessageDump());
            SentrySdk.CaptureException(e.Exception);
        }
    }
}
