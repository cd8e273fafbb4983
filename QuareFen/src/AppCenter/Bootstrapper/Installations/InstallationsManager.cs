using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Configuration;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Packages;
using Windows.Management.Deployment;

namespace QuareFen.AppCenter.Bootstrapper.Installations
{
    /// <summary>
    /// The package to install: its identity name, the name of its .appinstaller file on the
    /// update server, and the publisher id that completes its family name.
    /// </summary>
    public record PackageInfo(string Name, string AppInstallerName, string PublisherId)
    {
        public string FamilyName => $"{this.Name}_{this.PublisherId}";
    }

    public class InstallationSourceProgressChanged : EventArgs
    {
        public InstallationSourceProgressChanged(uint percentage)
        {
            this.Percentage = percentage;
        }

        public uint Percentage { get; }
    }

    /// <summary>
    /// Installs a package from its .appinstaller on the update server through the deployment API.
    /// </summary>
    public class InstallationsManager
    {
        private readonly ILogger logger;
        private readonly IUpdateUriProvider updateUriProvider;
        private readonly IAppInstallerDownloader appInstallerDownloader;
        private readonly PackageManager packageManager = new PackageManager();

        public InstallationsManager(ILogger logger, IUpdateUriProvider updateUriProvider, IAppInstallerDownloader appInstallerDownloader)
        {
            this.logger = logger;
            this.updateUriProvider = updateUriProvider;
            this.appInstallerDownloader = appInstallerDownloader;
        }

        public event EventHandler<InstallationSourceProgressChanged> InstallationSourceProgressChanged;

        /// <summary>
        /// An empty user id asks for the packages of the current user.
        /// </summary>
        public bool IsPackageInstalled(PackageInfo packageInfo)
            => this.packageManager.FindPackagesForUser(string.Empty, packageInfo.FamilyName).Any();

        /// <summary>
        /// Never throws: a failure gives an unsuccessful result that carries the exception.
        /// </summary>
        public async Task<InstallationResult> Install(PackageInfo packageInfo, CancellationToken cancellationToken)
        {
            try
            {
                var appInstallerUri = this.updateUriProvider.GetUpdateUri(packageInfo.AppInstallerName);
                this.logger.LogInfo($"Reading '{appInstallerUri}'...");
                var appInstaller = await this.appInstallerDownloader.DownloadAsync(appInstallerUri, cancellationToken).ConfigureAwait(false);

                // A bundle wins over a single package when the file names both.
                var mainUri = appInstaller.MainBundle?.Uri ?? appInstaller.MainPackage?.Uri
                    ?? throw new InvalidOperationException($"'{appInstallerUri}' names no main package or bundle.");
                var version = appInstaller.MainBundle?.Version ?? appInstaller.MainPackage.Version;

                var progress = new Progress<DeploymentProgress>(p =>
                    this.InstallationSourceProgressChanged?.Invoke(this, new InstallationSourceProgressChanged(p.percentage)));
                var result = await this.packageManager.AddPackageAsync(mainUri, appInstaller.DependencyPackages.Select(d => d.Uri),
                    DeploymentOptions.ForceApplicationShutdown, progress, cancellationToken).ConfigureAwait(false);

                if (!result.IsRegistered)
                {
                    throw new InvalidOperationException($"Deployment of '{mainUri}' failed: {result.ErrorText}", result.ExtendedErrorCode);
                }

                this.logger.LogInfo($"{packageInfo.Name} {version} installed.");
                return new InstallationResult(packageInfo, true, version, null);
            }
            catch (Exception e)
            {
                this.logger.LogError(e);
                return new InstallationResult(packageInfo, false, null, e);
            }
        }
    }
}
