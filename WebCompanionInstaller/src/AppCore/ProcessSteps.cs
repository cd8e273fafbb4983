/*
 * Runs and stops external programs for the install: killing processes by name, running a command
 * and logging its exit code, starting the application with switches built from its properties, and
 * creating, starting, stopping and deleting services and the VPN driver through sc.exe and the
 * driver tool. Each Perform does its work at once and turns start failures into
 * InstallationException, which callers can use to halt the run. The web-protection steps reuse the
 * ServiceStep helpers and other steps such as RemoveFolder and StopProcess, so an update of that
 * service is a stop, then later a delete, a fresh create and a start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WebCompanionInstaller.Exception;
using WebCompanionInstaller.Utils;

namespace WebCompanionInstaller.AppCore
{
    /// <summary>
    /// Ends the running processes of that name and waits for them.
    /// </summary>
    internal class StopProcess : InstallationStep
    {
        /// <summary>
        /// The name without the .exe extension, as Process.GetProcessesByName expects.
        /// </summary>
        private readonly string processName;

        public StopProcess(string processName)
        {
            this.processName = processName;
        }

        public override void Perform()
        {
            // When no process matches, the loop is empty and the step does nothing.
            foreach (var process in Process.GetProcessesByName(this.processName))
            {
                using (process)
                {
                    process.Kill();
                    // Waits at most ten seconds per process; one still alive then is left, and the
                    // loop moves on.
                    process.WaitForExit(10000);
                }
            }
        }
    }

    /// <summary>
    /// Runs a program with space-joined arguments, waits for it and logs its exit code without
    /// checking it; only a failure to start raises InstallationException.
    /// </summary>
    internal class ExecuteCommandStep : InstallationStep
    {
        private readonly string fileName;
        private readonly string[] arguments;

        public ExecuteCommandStep(string fileName, params string[] arguments)
        {
            this.fileName = fileName;
            this.arguments = arguments;
        }

        /// <summary>
        /// Passed to RunAndWait; false by default here, so unlike RunAndWait's own default the
        /// window is shown.
        /// </summary>
        public bool HideWindow { get; set; }

        public override void Perform()
        {
            try
            {
                // Arguments are joined with single spaces and not quoted, so an argument
                // containing spaces must already carry its quotes.
                var arguments = string.Join(" ", this.arguments);
                var exitCode = InstallUtils.RunAndWait(this.fileName, arguments, this.HideWindow);
                Trace.WriteLine($"{this.fileName} {arguments} exited with {exitCode}");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Win32Exception is what Process.Start throws when the file cannot be found or
                // started; other exceptions pass through unchanged.
                throw new InstallationException($"{this.fileName} could not be started: {e.Message}", e);
            }
        }
    }

    /// <summary>
    /// Starts the application with the switches its properties set and the extra argument;
    /// waits for it unless WaitForExit is false.
    /// </summary>
    internal class RunWebCompanion : InstallationStep
    {
        private readonly string exePath;
        private readonly string extraArgument;

        public RunWebCompanion(string exePath, string extraArgument = null)
        {
            this.exePath = exePath;
            this.extraArgument = extraArgument;
        }

        /// <summary>
        /// Each switch property adds its own slash switch to Arguments when true; the order in
        /// Arguments is fixed by the table there, not by the order the properties are set.
        /// </summary>
        public bool silent { get; set; }
        public bool preprod { get; set; }
        public bool update { get; set; }
        public bool afterupdate { get; set; }
        public bool install { get; set; }
        public bool afterinstall { get; set; }
        public bool componentupdate { get; set; }
        public bool restart { get; set; }
        public bool featureassistant { get; set; }
        public bool chromesearch { get; set; }
        public bool searchenbl { get; set; }
        public string geo { get; set; }
        /// <summary>
        /// With AsUser set, the start goes through ProcessAsUser with UserName, and the WaitForExit
        /// setting is not used on that path.
        /// </summary>
        public bool AsUser { get; set; }
        public string UserName { get; set; }
        public bool WaitForExit { get; set; } = true;

        internal string Arguments
        {
            get
            {
                // Each pair is a condition and the text it adds; geo and the extra argument count
                // only when non-empty.
                var switches = new[]
                {
                    (silent, "/silent"), (preprod, "/preprod"), (update, "/update"), (afterupdate, "/afterupdate"),
                    (install, "/install"), (afterinstall, "/afterinstall"), (componentupdate, "/componentupdate"),
                    (restart, "/restart"), (featureassistant, "/featureassistant"), (chromesearch, "/chromesearch"),
                    (searchenbl, "/searchenbl"), (!string.IsNullOrEmpty(geo), "/geo=" + geo),
                    (!string.IsNullOrEmpty(extraArgument), extraArgument),
                };
                // For example silent and update true with geo "US" give "/silent /update /geo=US";
                // with nothing set the result is an empty string.
                return string.Join(" ", switches.Where(s => s.Item1).Select(s => s.Item2));
            }
        }

        public override void Perform()
        {
            try
            {
                if (this.AsUser)
                {
                    ProcessAsUser.StartAsUser(this.exePath, this.Arguments, this.UserName);
                    return;
                }

                // The full path, resolved against the current directory, gives both the program
                // and its folder, which becomes the working directory.
                var exePath = Path.GetFullPath(this.exePath);
                using var process = Process.Start(new ProcessStartInfo(exePath, this.Arguments)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                });
                // When not waiting, the Process object is still disposed at the end of the block
                // while the started program keeps running.
                if (this.WaitForExit)
                {
                    process.WaitForExit();
                }
            }
            catch (System.Exception e) when (e is not InstallationException)
            {
                // Any other failure, a failure inside ProcessAsUser included, is wrapped; an
                // InstallationException is let through as it is, so its message is not nested.
                throw new InstallationException($"{this.exePath} could not be started: {e.Message}", e);
            }
        }
    }

    /// <summary>
    /// Talks to the service control manager through sc.exe.
    /// </summary>
    internal abstract class ServiceStep : InstallationStep
    {
        /// <summary>
        /// Returns sc.exe's exit code, run without a window; each caller decides whether a non-zero
        /// code matters.
        /// </summary>
        protected static int Sc(string arguments) => InstallUtils.RunAndWait("sc.exe", arguments);

        /// <summary>
        /// Creates the service unless it exists already.
        /// </summary>
        protected static void Create(string serviceName, string exePath)
        {
            // Checking first makes the step repeatable: an existing service keeps its old path and
            // settings.
            if (ServiceUtils.isServiceExist(serviceName))
            {
                return;
            }

            // sc.exe needs the space after binPath= and start=; the path is quoted so folders with
            // spaces work, and start= auto makes the service start with the system.
            var code = Sc($"create {serviceName} binPath= \"{exePath}\" start= auto");
            // Only a failed creation throws; the results of stop, delete and start elsewhere are
            // ignored.
            if (code != 0)
            {
                throw new InstallationException($"The service {serviceName} could not be created ({code}).");
            }
        }

        protected static void Remove(string serviceName)
        {
            // Stop comes before delete; both exit codes are ignored, so removing a missing or
            // already stopped service does not fail.
            Sc("stop " + serviceName);
            Sc("delete " + serviceName);
        }
    }

    /// <summary>
    /// Creates a service of a program in the run folder.
    /// </summary>
    internal abstract class CreateServiceStep : ServiceStep
    {
        private readonly string serviceName;
        private readonly string exePath;

        protected CreateServiceStep(string serviceName, string exePath)
        {
            this.serviceName = serviceName;
            this.exePath = exePath;
        }

        /// <summary>
        /// The whole step is a single Create, so an existing service makes it a no-op.
        /// </summary>
        public override void Perform() => Create(this.serviceName, this.exePath);
    }

    internal class InstallIeSearchService : CreateServiceStep
    {
        public const string ServiceName = "WCSearchService";
        public const string ExeName = "WCSearchService.exe";

        /// <summary>
        /// The service program sits in the run folder under its fixed name.
        /// </summary>
        public InstallIeSearchService(string runFolder) : base(ServiceName, Path.Combine(runFolder, ExeName))
        {
        }
    }

    internal class InstallVPNService : CreateServiceStep
    {
        public const string ServiceName = "WCVPNService";
        public const string ExeName = "WCVPNService.exe";

        public InstallVPNService(string runFolder) : base(ServiceName, Path.Combine(runFolder, ExeName))
        {
        }
    }

    /// <summary>
    /// Stops and deletes the service, and ends what is left of its program when asked.
    /// </summary>
    internal class UnInstallService : ServiceStep
    {
        private readonly string serviceName;
        private readonly string exeName;
        private readonly bool killProcess;

        public UnInstallService(string serviceName, string exeName, bool killProcess)
        {
            this.serviceName = serviceName;
            this.exeName = exeName;
            this.killProcess = killProcess;
        }

        public override void Perform()
        {
            Remove(this.serviceName);
            if (this.killProcess)
            {
                // The process name is the exe name without extension, e.g. "WCVPNService.exe"
                // becomes "WCVPNService", so a program that outlived the service stop is ended
                // too.
                new StopProcess(Path.GetFileNameWithoutExtension(this.exeName)).Perform();
            }
        }
    }

    /// <summary>
    /// Installs and starts the web-protection service from the service folder, or with
    /// uninstall set removes it and its folder.
    /// </summary>
    internal class InstallBitDefenderService : ServiceStep
    {
        public const string ServiceName = "DCIService";
        public const string ExeName = "DCIService.exe";

        private readonly string serviceFolder;
        private readonly bool uninstall;

        public InstallBitDefenderService(string serviceFolder, bool uninstall, string[] args)
        {
            this.serviceFolder = serviceFolder;
            this.uninstall = uninstall;
        }

        public override void Perform()
        {
            // The service is removed before its folder, so its files are no longer held by a
            // running service when the folder goes.
            if (this.uninstall)
            {
                Remove(ServiceName);
                new RemoveFolder(this.serviceFolder).Perform();
                return;
            }

            // Create leaves an existing service alone and the start's exit code is ignored, so a
            // service that is already running does not fail the step.
            Create(ServiceName, Path.Combine(this.serviceFolder, ExeName));
            Sc("start " + ServiceName);
        }
    }

    /// <summary>
    /// Before an update stops the web-protection service; after it registers the new files and
    /// starts the service again.
    /// </summary>
    internal class UpdateBitDefenderService : ServiceStep
    {
        private readonly string serviceFolder;
        private readonly bool beforeUpdate;

        public UpdateBitDefenderService(string serviceFolder, bool beforeUpdate, string[] args)
        {
            this.serviceFolder = serviceFolder;
            this.beforeUpdate = beforeUpdate;
        }

        public override void Perform()
        {
            if (this.beforeUpdate)
            {
                // Only stopped, not deleted, so the files can be replaced while the registration
                // stays.
                Sc("stop " + InstallBitDefenderService.ServiceName);
                return;
            }

            // After the update the old registration is deleted and created again, so the service
            // points at the folder given here, and then it is started.
            Remove(InstallBitDefenderService.ServiceName);
            new InstallBitDefenderService(this.serviceFolder, false, null).Perform();
        }
    }

    /// <summary>
    /// Installs, or with uninstall set removes, the VPN driver with the package's driver tool.
    /// </summary>
    internal class InstallVPNDrivers : InstallationStep
    {
        public const string DriverToolName = "VPNDriverTool.exe";

        private readonly bool uninstall;

        public InstallVPNDrivers(bool uninstall)
        {
            this.uninstall = uninstall;
        }

        public override void Perform()
        {
            // The tool is looked up under Drivers in the admin run folder, whatever kind of
            // install this is.
            var tool = Path.Combine(InstallUtils.GetWcRunFolder(), "Drivers", DriverToolName);
            // Uninstalling without the tool is a no-op; installing without it reaches RunAndWait,
            // whose start failure propagates.
            if (this.uninstall && !File.Exists(tool))
            {
                Trace.WriteLine("No driver tool, nothing to remove.");
                return;
            }

            // The single argument chooses the action; any non-zero exit code fails the step.
            var code = InstallUtils.RunAndWait(tool, this.uninstall ? "uninstall" : "install");
            if (code != 0)
            {
                throw new InstallationException($"{DriverToolName} failed ({code}).");
            }
        }
    }
}
