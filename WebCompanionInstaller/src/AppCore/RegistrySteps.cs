/*
 * Writes and removes the product's registry data: the Uninstall entry Windows shows, single values
 * in the product key, the saved browser pages, the URL protocol, a trusted-sites entry, and the
 * move of a non-admin product key to the machine hive. The /nonadmin switch, read through
 * CmdLineArgs and InstallUtils.GetRoot, picks the current user's hive over the local machine's for
 * the Uninstall entry and the product key. For an update, RemoveUninstallInfoStep hands the stored
 * install date to its Installed callback, which can put it into UninstallInfoStep.InstalledDate so
 * the new entry keeps the first date.
 */
using System;
using System.IO;
using Microsoft.Win32;
using WebCompanionInstaller.Utils;

namespace WebCompanionInstaller.AppCore
{
    /// <summary>
    /// The product's entry under the Uninstall key of the install (the machine's or, with
    /// /nonadmin, the user's).
    /// </summary>
    internal class UninstallInfoStep : InstallationStep
    {
        /// <summary>
        /// Kept for derived steps, which read other switches such as /runbundle from it.
        /// </summary>
        protected readonly string[] args;

        public UninstallInfoStep(string[] args)
        {
            this.args = args;
        }

        /// <summary>
        /// The date of the first install, carried over an update; today when not given.
        /// </summary>
        public string InstalledDate { get; set; }

        /// <summary>
        /// Parsed again on every read; the result is not cached.
        /// </summary>
        protected bool NonAdmin => new CmdLineArgs(this.args).CheckArg("nonadmin");

        protected string InstallFolder => this.NonAdmin ? InstallUtils.GetInstallFolderNonAdmin() : InstallUtils.GetInstallFolder();

        /// <summary>
        /// The uninstaller is this installer in the install folder with /uninstall, plus /nonadmin
        /// for a user install so that the removal looks in the same hive.
        /// </summary>
        protected virtual string UninstallCommand
            => $"\"{Path.Combine(this.InstallFolder, "WebCompanionInstaller.exe")}\" /uninstall" + (this.NonAdmin ? " /nonadmin" : string.Empty);

        public override void Perform()
        {
            // CreateSubKey opens the entry when it exists, so running again overwrites the values
            // in place.
            using var key = InstallUtils.GetRoot(this.args).CreateSubKey(InstallUtils.UninstallRegistryPath);
            key.SetValue("DisplayName", "Web Companion");
            key.SetValue("DisplayVersion", CommunicationUtils.DataCollector.Version);
            key.SetValue("Publisher", "Melraria");
            key.SetValue("InstallLocation", this.InstallFolder);
            key.SetValue("UninstallString", this.UninstallCommand);
            // Stored as eight digits: year, month, day.
            key.SetValue("InstalledDate", this.InstalledDate ?? DateTime.Today.ToString("yyyyMMdd"));
        }
    }

    /// <summary>
    /// The Uninstall entry pointing at the uninstaller of the bundle given by /runbundle=.
    /// </summary>
    internal class UninstallByBundleStep : UninstallInfoStep
    {
        public UninstallByBundleStep(string[] args) : base(args)
        {
        }

        /// <summary>
        /// The bundle path is the /runbundle= value, quoted as given; only the command changes, the
        /// other values are written as in the base step.
        /// </summary>
        protected override string UninstallCommand => $"\"{new CmdLineArgs(this.args).GetArgValue("runbundle")}\" /uninstall";
    }

    /// <summary>
    /// Hands the stored install date to Installed, then removes the Uninstall entries.
    /// </summary>
    internal class RemoveUninstallInfoStep : InstallationStep
    {
        public RemoveUninstallInfoStep(string[] args)
        {
        }

        public Action<string> Installed { get; set; }

        public override void Perform()
        {
            // Both hives are visited, so an admin and a non-admin entry are each read and removed,
            // and Installed is called once for each hive that holds a date.
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // The key is closed before the delete below.
                using (var key = root.OpenSubKey(InstallUtils.UninstallRegistryPath))
                {
                    if (key?.GetValue("InstalledDate") is string date)
                    {
                        this.Installed?.Invoke(date);
                    }
                }

                // false makes a missing entry no error.
                root.DeleteSubKeyTree(InstallUtils.UninstallRegistryPath, false);
            }
        }
    }

    /// <summary>
    /// Sets a value in the product's key.
    /// </summary>
    internal abstract class ProductValueStep : InstallationStep
    {
        private readonly string[] args;
        private readonly string name;

        protected ProductValueStep(string name, string[] args)
        {
            this.name = name;
            this.args = args;
        }

        /// <summary>
        /// A null value skips the write, so a step whose source is missing leaves the stored value
        /// untouched.
        /// </summary>
        protected abstract object Value { get; }

        /// <summary>
        /// When false, an existing value is kept and only a missing one is written.
        /// </summary>
        protected virtual bool Overwrite => true;

        public override void Perform()
        {
            using var key = InstallUtils.OpenProductKey(this.args);
            var value = this.Value;
            // With Overwrite false and a stored value nothing changes; with Overwrite true the
            // value is written even when it is equal.
            if (value != null && (this.Overwrite || key.GetValue(this.name) == null))
            {
                key.SetValue(this.name, value);
            }
        }
    }

    internal class UpdateInstalledRegistry : ProductValueStep
    {
        private readonly bool installed;

        public UpdateInstalledRegistry(bool installed, string[] args) : base("Installed", args)
        {
            this.installed = installed;
        }

        /// <summary>
        /// Stored as a DWORD of 1 or 0.
        /// </summary>
        protected override object Value => this.installed ? 1 : 0;
    }

    internal class SaveStagingStateToRegistry : ProductValueStep
    {
        private readonly bool staging;

        public SaveStagingStateToRegistry(bool staging, string[] args) : base("Staging", args)
        {
            this.staging = staging;
        }

        protected override object Value => this.staging ? 1 : 0;
    }

    /// <summary>
    /// The path of Firefox, as its installer registers it; an install overwrites it, an update
    /// only fills it in.
    /// </summary>
    internal class SaveFirefoxPathToRegistry : ProductValueStep
    {
        private readonly bool overwrite;

        public SaveFirefoxPathToRegistry(bool overwrite, string[] args) : base("FirefoxPath", args)
        {
            this.overwrite = overwrite;
        }

        protected override bool Overwrite => this.overwrite;

        protected override object Value
        {
            get
            {
                // Read from the machine hive only; a missing key or value anywhere along the chain
                // yields null, which ProductValueStep then skips.
                using var firefox = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Mozilla\Mozilla Firefox");
                var version = firefox?.GetValue("CurrentVersion") as string;
                // The version string names a subkey, so the path is that version followed by
                // \Main.
                using var main = version == null ? null : firefox.OpenSubKey(version + @"\Main");
                return main?.GetValue("PathToExe") as string;
            }
        }
    }

    /// <summary>
    /// The folder of the web-protection service.
    /// </summary>
    internal class SaveWPPathToRegistry : ProductValueStep
    {
        private readonly bool overwrite;

        public SaveWPPathToRegistry(bool overwrite, string[] args) : base("WPPath", args)
        {
            this.overwrite = overwrite;
        }

        protected override bool Overwrite => this.overwrite;

        /// <summary>
        /// The path is the admin service folder for every install and is computed without checking
        /// that it exists.
        /// </summary>
        protected override object Value => InstallUtils.GetServiceRunFolder();
    }

    /// <summary>
    /// The browser's start and search pages, to restore on uninstall, under the product's Revert
    /// key.
    /// </summary>
    internal class SaveRevertSettingsInfo : InstallationStep
    {
        private readonly string[] args;

        public SaveRevertSettingsInfo(string[] args)
        {
            this.args = args;
        }

        public override void Perform()
        {
            // The pages are read from the current user's hive, while the copy goes to the
            // install's hive.
            using var browser = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\Main");
            using var revert = InstallUtils.GetRoot(this.args).CreateSubKey(InstallUtils.ProductRegistryPath + @"\Revert");
            foreach (var name in new[] { "Start Page", "Search Page" })
            {
                // A missing key or value is saved as an empty string, so both names always exist
                // under Revert.
                revert.SetValue(name, browser?.GetValue(name) as string ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// The product's URL protocol, opening the application with the link.
    /// </summary>
    internal class SaveDeepLinkingRegistry : InstallationStep
    {
        public const string Protocol = "webcompanion";

        private readonly string exePath;

        public SaveDeepLinkingRegistry(string exePath)
        {
            this.exePath = exePath;
        }

        public override void Perform()
        {
            // Under the classes root the protocol name is the key itself, so links beginning with
            // webcompanion: are handled here.
            using var key = Registry.ClassesRoot.CreateSubKey(Protocol);
            key.SetValue(string.Empty, "URL:Web Companion");
            // An empty URL Protocol value marks the key as a URL protocol handler.
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            // %1 is replaced with the whole link, passed quoted as the program's single argument.
            command.SetValue(string.Empty, $"\"{this.exePath}\" \"%1\"");
        }
    }

    internal class RemoveDeepLinkingRegistry : InstallationStep
    {
        /// <summary>
        /// false keeps a missing key from being an error.
        /// </summary>
        public override void Perform() => Registry.ClassesRoot.DeleteSubKeyTree(SaveDeepLinkingRegistry.Protocol, false);
    }

    /// <summary>
    /// Puts the product's site into the trusted sites zone.
    /// </summary>
    internal class CreateTrustedSites : InstallationStep
    {
        public override void Perform()
        {
            // Only the host of the configured URL is used, so the page's path and query do not
            // matter.
            var host = new Uri(CommunicationUtils.ThankYouPageUrl).Host;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + host);
            // Maps https for that host to zone 2, the trusted sites zone; http for the host is
            // left unmapped.
            key.SetValue("https", 2);
        }
    }

    /// <summary>
    /// Moves the non-admin product data from the user's key to the machine's.
    /// </summary>
    internal class ReplaceRegistryLocationStep : InstallationStep
    {
        public override void Perform()
        {
            // Nothing is moved when the user has no product key.
            using (var source = Registry.CurrentUser.OpenSubKey(InstallUtils.ProductRegistryPath))
            {
                if (source == null)
                {
                    return;
                }

                // The machine key is created or opened; values there with the same names are
                // overwritten, others stay.
                using var target = Registry.LocalMachine.CreateSubKey(InstallUtils.ProductRegistryPath);
                Copy(source, target);
            }

            // Runs after both keys are closed and only when the copy finished, since a failed copy
            // throws before it and leaves the user's data in place.
            Registry.CurrentUser.DeleteSubKeyTree(InstallUtils.ProductRegistryPath);
        }

        private static void Copy(RegistryKey source, RegistryKey target)
        {
            foreach (var name in source.GetValueNames())
            {
                // The value kind is kept, so a DWORD stays a DWORD rather than becoming a string.
                target.SetValue(name, source.GetValue(name), source.GetValueKind(name));
            }

            // Subkeys are copied depth first by recursion.
            foreach (var name in source.GetSubKeyNames())
            {
                using var from = source.OpenSubKey(name);
                using var to = target.CreateSubKey(name);
                Copy(from, to);
            }
        }
    }

    internal class RemoveRegistry : InstallationStep
    {
        /// <summary>
        /// Removes the product key from the machine hive only; false makes an absent key no error.
        /// </summary>
        public override void Perform() => Registry.LocalMachine.DeleteSubKeyTree(InstallUtils.ProductRegistryPath, false);
    }
}
