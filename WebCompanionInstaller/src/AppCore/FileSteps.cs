/*
 * Holds the file-system steps of installing and removing the application, each an InstallationStep
 * whose Perform does one job: download and unzip the package, copy files, remove folders,
 * shortcuts and temp packages, delete the install folder, or write settings files. OptionsFileStep
 * and WebProtectionListFileStep are template bases: a subclass supplies only its lines or file
 * name, and the base builds the path, creates the folder and writes. Removal steps check for
 * existence first or use calls that accept absent files, so a rerun doesn't fail. A download that
 * never succeeds throws InstallationException.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using WebCompanionInstaller.Exception;
using WebCompanionInstaller.Utils;

namespace WebCompanionInstaller.AppCore
{
    /// <summary>
    /// Downloads the package of the procedure from the update server (the preprod one with
    /// /preprod) into the folder, trying again until the validator accepts it or the tries run
    /// out.
    /// </summary>
    internal class DownloadStep : InstallationStep
    {
        private readonly bool nonAdmin;
        private readonly string folder;
        private readonly TimeSpan timeout;
        private readonly int tries;
        private readonly CmdLineArgs cmdArgs;

        public DownloadStep(bool nonAdmin, string folder, TimeSpan timeout, int tries, string[] args)
        {
            this.nonAdmin = nonAdmin;
            this.folder = folder;
            this.timeout = timeout;
            this.tries = tries;
            this.cmdArgs = new CmdLineArgs(args);
        }

        /// <summary>
        /// Receives the URL and the file path. A null validator accepts the first downloaded file;
        /// a false result discards that try, and the next try overwrites the file.
        /// </summary>
        public Func<string, string, bool> Validator { get; set; }

        public override void Perform()
        {
            // The componentupdate switch selects the search module package instead of the main
            // one, and the preprod switch selects the preprod server. The URL and the file share
            // the package name.
            var packageName = this.cmdArgs.CheckArg("componentupdate") ? InstallUtils.SearchModulePackageName : InstallUtils.PackageName;
            var server = this.cmdArgs.CheckArg("preprod") ? CommunicationUtils.PreprodUpdateServerUrl : CommunicationUtils.UpdateServerUrl;
            var url = $"{server}/{packageName}";
            var filePath = Path.Combine(this.folder, packageName);
            Trace.WriteLine($"Downloading {url} for a{(this.nonAdmin ? " non-admin" : "n admin")} install");

            // One client serves every try, and its timeout applies per request, so with 3 tries of
            // 30 seconds the step can spend about 90 seconds before it gives up.
            using var client = new HttpClient { Timeout = this.timeout };
            // With tries of zero or less, the loop is skipped and the step throws at once.
            for (var attempt = 1; attempt <= this.tries; attempt++)
            {
                try
                {
                    // The whole body is held in memory and then written, replacing any earlier
                    // try's file. GetResult rethrows the original exception rather than an
                    // AggregateException.
                    File.WriteAllBytes(filePath, client.GetByteArrayAsync(url).GetAwaiter().GetResult());
                    if (this.Validator == null || this.Validator(url, filePath))
                    {
                        return;
                    }
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine($"Download try {attempt} failed: {e.Message}");
                }
            }

            // Reached both when every try threw and when the validator rejected every file.
            throw new InstallationException($"Downloading {url} failed after {this.tries} tries.");
        }
    }

    internal class UnzipStep : InstallationStep
    {
        private readonly string zipPath;
        private readonly string destination;

        public UnzipStep(string zipPath, string destination)
        {
            this.zipPath = zipPath;
            this.destination = destination;
        }

        public override void Perform()
        {
            using var archive = ZipFile.OpenRead(this.zipPath);
            // Entries with an empty Name are folder entries and are skipped. Folders are created
            // from each file's own path instead, so empty folders in the archive aren't recreated.
            foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
            {
                var target = Path.Combine(this.destination, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files are overwritten, so unpacking over an earlier install replaces
                // its files.
                entry.ExtractToFile(target, true);
            }
        }
    }

    internal class FileCopyStep : InstallationStep
    {
        private readonly string source;
        private readonly string destination;

        public FileCopyStep(string source, string destination)
        {
            this.source = source;
            this.destination = destination;
        }

        public override void Perform()
        {
            // A missing source is skipped without error; an existing destination is overwritten.
            if (File.Exists(this.source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.destination));
                File.Copy(this.source, this.destination, true);
            }
        }
    }

    internal class RemoveFolder : InstallationStep
    {
        private readonly string folder;

        public RemoveFolder(string folder)
        {
            this.folder = folder;
        }

        public override void Perform()
        {
            // Removes the whole tree; a missing folder is no error.
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }
    }

    /// <summary>
    /// Removes the named folder under the local and the roaming application data.
    /// </summary>
    internal class RemoveAppdataFolder : RemoveFolder
    {
        private readonly string name;

        /// <summary>
        /// The local path comes from the caller, while the roaming folder always lies under
        /// GetRoamingAppDataMelrariaFolder.
        /// </summary>
        public RemoveAppdataFolder(string localAppDataFolder, string name) : base(Path.Combine(localAppDataFolder, name))
        {
            this.name = name;
        }

        public override void Perform()
        {
            base.Perform();
            new RemoveFolder(Path.Combine(InstallUtils.GetRoamingAppDataMelrariaFolder(), this.name)).Perform();
        }
    }

    internal class RemoveMelrariaEmptyDirectories : InstallationStep
    {
        private readonly string[] folders;

        public RemoveMelrariaEmptyDirectories(string[] folders)
        {
            this.folders = folders;
        }

        public override void Perform()
        {
            // Where is lazy, so each folder's emptiness is checked just before its own deletion.
            // Listing a child before its parent lets both go, while the reverse order leaves the
            // parent. Only empty folders are deleted, never their contents.
            foreach (var folder in this.folders.Where(f => Directory.Exists(f) && !Directory.EnumerateFileSystemEntries(f).Any()))
            {
                Directory.Delete(folder);
            }
        }
    }

    /// <summary>
    /// The product's shortcuts on the desktops and in the start menus.
    /// </summary>
    internal class RemoveShortcut : InstallationStep
    {
        public const string ShortcutName = "Web Companion.lnk";

        public RemoveShortcut(string[] args)
        {
        }

        public override void Perform()
        {
            foreach (var folder in new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
            {
                // GetFolderPath returns an empty string for a folder that doesn't exist on this
                // system, and that folder is skipped. File.Delete on a missing shortcut is no
                // error.
                var root = Environment.GetFolderPath(folder);
                if (root.Length > 0)
                {
                    File.Delete(Path.Combine(root, ShortcutName));
                }
            }
        }
    }

    /// <summary>
    /// The downloaded packages in the temp folder.
    /// </summary>
    internal class RemoveTempData : InstallationStep
    {
        public override void Perform()
        {
            // Deleting missing files is no error, so this step runs whether or not the packages
            // were ever downloaded there.
            File.Delete(Path.Combine(Path.GetTempPath(), InstallUtils.PackageName));
            File.Delete(Path.Combine(Path.GetTempPath(), InstallUtils.SearchModulePackageName));
        }
    }

    /// <summary>
    /// Removes the install folder unless told not to. Where a running installer inside it keeps
    /// it locked (Windows), a detached command removes it once the installer has exited.
    /// </summary>
    internal class SelfDeleteFolder : InstallationStep
    {
        private readonly string folder;
        private readonly bool delete;

        public SelfDeleteFolder(string folder, bool delete)
        {
            this.folder = folder;
            this.delete = delete;
        }

        public override void Perform()
        {
            // A false delete flag or a missing folder leaves nothing to do.
            if (!this.delete || !Directory.Exists(this.folder))
            {
                return;
            }

            try
            {
                Directory.Delete(this.folder, true);
            }
            catch (System.Exception e) when ((e is IOException || e is UnauthorizedAccessException)
                && Assembly.GetExecutingAssembly().Location.StartsWith(this.folder, StringComparison.OrdinalIgnoreCase))
            {
                // Only an I/O or access error reaches here, and only while this assembly's
                // location starts with the folder, compared case-insensitively; other errors
                // propagate. The ping delays rmdir, and & runs rmdir whatever the ping returns.
                // The process is started and not waited for.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 5 > nul & rmdir /s /q \"{this.folder}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                });
            }
        }
    }

    /// <summary>
    /// Writes an options file of the application into the options folder of the install.
    /// </summary>
    internal abstract class OptionsFileStep : InstallationStep
    {
        /// <summary>
        /// Kept for subclasses that write the raw arguments, and for the options folder lookup.
        /// </summary>
        protected readonly string[] args;
        protected readonly CmdLineArgs cmdArgs;
        private readonly string fileName;

        protected OptionsFileStep(string fileName, string[] args)
        {
            this.fileName = fileName;
            this.args = args;
            this.cmdArgs = new CmdLineArgs(args);
        }

        protected string FilePath => Path.Combine(InstallUtils.GetOptionsFolder(this.args), this.fileName);

        protected abstract string[] Lines();

        /// <summary>
        /// Lines is evaluated before WriteAllLines opens the file, so a subclass can read the old
        /// file in Lines before it is replaced. The whole file is rewritten each time.
        /// </summary>
        public override void Perform()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.FilePath));
            File.WriteAllLines(this.FilePath, this.Lines());
        }
    }

    /// <summary>
    /// install.txt: the version, ids, install date and switches of the install.
    /// </summary>
    internal class CreatePlatformInfoFileStep : OptionsFileStep
    {
        public CreatePlatformInfoFileStep(string[] args) : base("install.txt", args)
        {
        }

        /// <summary>
        /// InstallDate is the local day as yyyyMMdd. Geo holds the /geo value, and Arguments holds
        /// the raw arguments joined with spaces.
        /// </summary>
        protected override string[] Lines() => new[]
        {
            "Version=" + CommunicationUtils.DataCollector.Version,
            "MachineId=" + CommunicationUtils.DataCollector.MachineId,
            "InstallId=" + CommunicationUtils.DataCollector.InstallId,
            "OS=" + Environment.OSVersion,
            "InstallDate=" + DateTime.Today.ToString("yyyyMMdd"),
            "Geo=" + this.cmdArgs.GetArgValue("geo"),
            "Arguments=" + string.Join(" ", this.args),
        };
    }

    /// <summary>
    /// Brings install.txt to this version and moves the Firefox path from the registry into it.
    /// </summary>
    internal class ChangePlatformInfoFileStep : OptionsFileStep
    {
        public ChangePlatformInfoFileStep(string[] args) : base("install.txt", args)
        {
        }

        protected override string[] Lines()
        {
            // A missing file starts from an empty list. Every line starting with Version= or
            // FirefoxPath= is dropped, the new Version line goes first, and a FirefoxPath line is
            // added last only when the product key holds a string value. E.g. [Version=1, Geo=de,
            // FirefoxPath=x] becomes [Version=current, Geo=de], plus the registry's path if any;
            // other lines keep their order.
            var lines = File.Exists(this.FilePath) ? File.ReadAllLines(this.FilePath).ToList() : new System.Collections.Generic.List<string>();
            lines.RemoveAll(l => l.StartsWith("Version=") || l.StartsWith("FirefoxPath="));
            lines.Insert(0, "Version=" + CommunicationUtils.DataCollector.Version);
            using var key = InstallUtils.OpenProductKey(this.args);
            if (key.GetValue("FirefoxPath") is string firefoxPath)
            {
                lines.Add("FirefoxPath=" + firefoxPath);
            }

            return lines.ToArray();
        }
    }

    /// <summary>
    /// ServicePartnerInfo.txt: the partner the install came from (/partner=).
    /// </summary>
    internal class CreatePartnerFileStep : OptionsFileStep
    {
        public CreatePartnerFileStep(string[] args) : base("ServicePartnerInfo.txt", args)
        {
        }

        /// <summary>
        /// One line, e.g. PartnerId=abc for /partner=abc.
        /// </summary>
        protected override string[] Lines() => new[] { "PartnerId=" + this.cmdArgs.GetArgValue("partner") };
    }

    /// <summary>
    /// Language.txt: /lang= or the user's language.
    /// </summary>
    internal class CreateLanguageFileStep : OptionsFileStep
    {
        public CreateLanguageFileStep(string[] args) : base("Language.txt", args)
        {
        }

        protected override string[] Lines()
        {
            var language = this.cmdArgs.GetArgValue("lang");
            // An empty /lang value falls back to the UI culture's two-letter code, e.g. de on a
            // German interface.
            return new[] { language.Length > 0 ? language : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName };
        }
    }

    /// <summary>
    /// config.txt: the settings the application starts with after an update.
    /// </summary>
    internal class CreateConfigFile : OptionsFileStep
    {
        public CreateConfigFile(string[] args) : base("config.txt", args)
        {
        }

        /// <summary>
        /// The switch is written through bool's ToString, giving PreProd=True or PreProd=False.
        /// </summary>
        protected override string[] Lines() => new[]
        {
            "Version=" + CommunicationUtils.DataCollector.Version,
            "PreProd=" + this.cmdArgs.CheckArg("preprod"),
            "WebProtection=" + CommunicationUtils.ServiceDataCollector.IsWebProtection,
        };
    }

    /// <summary>
    /// A list file of the web protection, written when absent or when told to replace it.
    /// </summary>
    internal abstract class WebProtectionListFileStep : InstallationStep
    {
        private readonly string fileName;
        private readonly bool replace;

        protected WebProtectionListFileStep(string fileName, bool replace)
        {
            this.fileName = fileName;
            this.replace = replace;
        }

        public override void Perform()
        {
            var path = Path.Combine(InstallUtils.GetWCProgramDataFolder(), "WebProtection", this.fileName);
            // With replace set, an existing list is cleared to an empty file; otherwise an
            // existing list is left untouched. An absent list is always created empty.
            if (this.replace || !File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, string.Empty);
            }
        }
    }

    /// <summary>
    /// The three subclasses differ only in file name.
    /// </summary>
    internal class CreateBlacklistFileStep : WebProtectionListFileStep
    {
        public CreateBlacklistFileStep(bool replace) : base("blacklist.txt", replace)
        {
        }
    }

    internal class CreateNotificationBlacklistFileStep : WebProtectionListFileStep
    {
        public CreateNotificationBlacklistFileStep(bool replace) : base("notificationblacklist.txt", replace)
        {
        }
    }

    internal class CreateWhitelistFileStep : WebProtectionListFileStep
    {
        public CreateWhitelistFileStep(bool replace) : base("whitelist.txt", replace)
        {
        }
    }
}
