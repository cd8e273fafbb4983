/*
 * Drives the installer controllers end to end against a LocalServer. Each test gets a new temp
 * working folder, static URLs pointed at its own server, zip packages built from one test program,
 * and cleared product registry keys and user folders. Programs started by the installer append
 * their command line to a log, and services leave one state file each in a folder; both locations
 * are passed through environment variables. Assertions then read those files, the registry, the
 * folders and the report requests the server recorded. The tests share static state, the registry
 * and the working directory, and the assembly disables test parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using WebCompanionInstaller;
using WebCompanionInstaller.AppCore;
using WebCompanionInstaller.Utils;
using Xunit;
using InstallationException = WebCompanionInstaller.Exception.InstallationException;

namespace QuareFen.Tests
{
    public sealed class WebCompanionInstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test has its own server port and its
        /// own temp folder.
        /// </summary>
        private readonly LocalServer server = new LocalServer();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, which makes a unique folder name.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string startedLog;
        private readonly string scState;

        public WebCompanionInstallerTests()
        {
            Directory.CreateDirectory(this.work);
            // Relative paths used during a test then resolve inside that test's folder.
            Environment.CurrentDirectory = this.work;
            this.startedLog = Path.Combine(this.work, "started.log");
            this.scState = Path.Combine(this.work, "sc");
            // Started and Service read these paths back, so the assertions only see what the
            // current test produced.
            Environment.SetEnvironmentVariable("STANDIN_LOG", this.startedLog);
            Environment.SetEnvironmentVariable("SC_STATE", this.scState);

            var program = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInApp.exe"));
            // The same program bytes go under every entry name, so any executable the installer
            // starts from a package writes its command line the same way.
            this.server.Responses["/update/WebCompanion.zip"] = Zip(program, "Application/WebCompanion.exe", "Application/Drivers/VPNDriverTool.exe", "Service/DCIService.exe");
            this.server.Responses["/update/SearchModule.zip"] = Zip(program, "SearchModule/SearchModule.exe");
            this.server.Responses["/flags"] = Encoding.UTF8.GetBytes("{\"IsWebProtection\": true}");
            this.server.Responses["/report"] = Array.Empty<byte>();
            // These URLs are static and outlive a test, so every test points them at its own
            // server's port.
            CommunicationUtils.UpdateServerUrl = this.server.Url + "/update";
            CommunicationUtils.PreprodUpdateServerUrl = this.server.Url + "/preprod";
            CommunicationUtils.FeatureFlagsUrl = this.server.Url + "/flags";
            CommunicationUtils.StatisticsUrl = this.server.Url + "/report";
            CommunicationUtils.ThankYouPageUrl = this.server.Url + "/thank-you";
            // These static flags could be left set by an earlier test, so they are reset here.
            CommunicationUtils.ServiceDataCollector.IsWebProtection = false;
            Controller.IsUpdate = false;
            // Admin installs write under LocalMachine and non-admin installs under CurrentUser, so
            // both roots are cleared. Passing false means a missing key is not an error.
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                root.DeleteSubKeyTree(InstallUtils.ProductRegistryPath, false);
                root.DeleteSubKeyTree(InstallUtils.UninstallRegistryPath, false);
            }

            // Removes folders left by an earlier test or run before this one starts.
            RemoveFolders();
        }

        private static void RemoveFolders()
        {
            // Only these three folders are removed; the machine install folder is left to the
            // installer's own uninstall.
            foreach (var folder in new[] { InstallUtils.GetInstallFolderNonAdmin(), InstallUtils.GetRoamingAppDataMelrariaFolder(), InstallUtils.GetMelrariaProgramDataFolder() })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        public void Dispose()
        {
            this.server.Dispose();
            RemoveFolders();
        }

        private static byte[] Zip(byte[] program, params string[] names)
        {
            // leaveOpen is true so the stream stays readable after the archive is disposed.
            // Disposing the archive writes the zip directory, so ToArray must come after the using
            // block.
            var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var name in names)
                    using (var entry = zip.CreateEntry(name).Open()) entry.Write(program, 0, program.Length);
            return memory.ToArray();
        }

        /// <summary>
        /// Empty until the first started program has written its line.
        /// </summary>
        private string Started => File.Exists(this.startedLog) ? File.ReadAllText(this.startedLog) : string.Empty;

        /// <summary>
        /// Programs started without waiting write their line a moment later.
        /// </summary>
        private void AssertStarted(string line)
        {
            // Polls up to 100 times at 100 ms, about ten seconds. If the line never appears, the
            // assertion then fails and shows the log contents.
            for (var i = 0; i < 100 && !this.Started.Contains(line); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains(line, this.Started);
        }
        /// <summary>
        /// Report bodies are form-encoded, so '+' is turned into a space before percent-decoding.
        /// For example, "state%3DOk+x" becomes "state=Ok x". Doing it in this order keeps a literal
        /// plus, which arrives as %2B.
        /// </summary>
        private string[] Reports => this.server.Requests.Where(r => r.PathAndQuery == "/report").Select(r => Uri.UnescapeDataString(r.Body.Replace('+', ' '))).ToArray();
        /// <summary>
        /// Null means there is no state file, because the service was never created or has been
        /// removed. Tests assert null for both cases.
        /// </summary>
        private string Service(string name) => File.Exists(Path.Combine(this.scState, name)) ? File.ReadAllText(Path.Combine(this.scState, name)) : null;
        private static RegistryKey Uninstall(RegistryKey root) => root.OpenSubKey(InstallUtils.UninstallRegistryPath);
        private static string Run(string folder) => Path.Combine(folder, "Application", "WebCompanion.exe");

        /// <summary>
        /// The cancel callback always answers false, so the install is never cancelled.
        /// </summary>
        private static int Install() => Controller.RunInstallation(() => false, "/geo=US", "/partner=p1", "/tyff");

        [Fact]
        public void Install_UnpacksRegistersStartsAndReports()
        {
            // 0 is the success code; the failure tests expect -1 and a cancelled run expects 1.
            Assert.Equal(0, Install());

            Assert.True(File.Exists(Run(InstallUtils.GetInstallFolder())));
            Assert.StartsWith("RUNNING", Service(InstallBitDefenderService.ServiceName));
            Assert.StartsWith("RUNNING", Service(InstallIeSearchService.ServiceName));
            Assert.Equal("PartnerId=p1", File.ReadAllText(Path.Combine(InstallUtils.GetOptionsFolder(), "ServicePartnerInfo.txt")).Trim());
            Assert.True(File.Exists(Path.Combine(InstallUtils.GetWCProgramDataFolder(), "WebProtection", "whitelist.txt")));
            using (var key = Uninstall(Registry.LocalMachine))
                Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), key.GetValue("InstalledDate"));
            this.AssertStarted("WebCompanion.exe /install /geo=US");
            this.AssertStarted("WebCompanion.exe /afterinstall");
            // The browser is started with the thank-you URL carrying the partner value passed to
            // the install.
            this.AssertStarted("firefox.exe " + this.server.Url + "/thank-you?partner=p1");
            Assert.Contains(this.Reports, r => r.Contains("event=result&state=Ok&scenario=Install"));
        }

        [Fact]
        public void Update_KeepsTheInstallDate_AndRestartsTheApplication()
        {
            Assert.Equal(0, Install());
            // An old date is written so the test can show that the update keeps the existing value
            // rather than writing today's date.
            using (var key = Registry.LocalMachine.CreateSubKey(InstallUtils.UninstallRegistryPath))
                key.SetValue("InstalledDate", "20200101");

            Assert.Equal(0, Controller.RunUpdate(() => false, "/update"));

            using (var key = Uninstall(Registry.LocalMachine))
                Assert.Equal("20200101", key.GetValue("InstalledDate"));
            // The update restarts the application silently, then runs its after-update pass.
            this.AssertStarted("WebCompanion.exe /silent /update");
            this.AssertStarted("WebCompanion.exe /afterupdate");
            Assert.StartsWith("RUNNING", Service(InstallBitDefenderService.ServiceName));
            Assert.Contains(this.Reports, r => r.Contains("state=Ok&scenario=Update"));
        }

        [Fact]
        public void ComponentUpdate_UnpacksTheSearchModule()
        {
            Assert.Equal(0, Install());
            Assert.Equal(0, Controller.RunComponentUpdate(() => false, "/componentupdate"));
            Assert.True(File.Exists(Path.Combine(InstallUtils.GetWcRunFolder(), "SearchModule", "SearchModule.exe")));
            this.AssertStarted("WebCompanion.exe /silent /componentupdate");
        }

        [Fact]
        public void Uninstall_RemovesFilesServicesAndRegistry()
        {
            Assert.Equal(0, Install());
            Assert.Equal(0, Controller.RunUninstall(() => false, "/uninstall"));

            Assert.False(Directory.Exists(InstallUtils.GetInstallFolder()));
            Assert.False(Directory.Exists(InstallUtils.GetMelrariaProgramDataFolder()));
            Assert.Null(Uninstall(Registry.LocalMachine));
            Assert.Null(Registry.LocalMachine.OpenSubKey(InstallUtils.ProductRegistryPath));
            // The uninstall also removes the protocol key under ClassesRoot.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(SaveDeepLinkingRegistry.Protocol));
            Assert.Null(Service(InstallBitDefenderService.ServiceName));
            Assert.Null(Service(InstallIeSearchService.ServiceName));
            Assert.Contains(this.Reports, r => r.Contains("event=uninstall&state=Ok&scenario=Uninstall"));
        }

        [Fact]
        public void EnableWebProtection_MovesANonAdminInstallToTheMachine()
        {
            // A non-admin install writes the MachineId under CurrentUser; it is captured so the
            // move can be checked.
            Assert.Equal(0, NonAdminController.RunInstallation(() => false, "/nonadmin", "/lang=de"));
            string machineId;
            using (var key = Registry.CurrentUser.OpenSubKey(InstallUtils.ProductRegistryPath))
                machineId = (string)key.GetValue("MachineId");

            // Enabling web protection moves the user install to the machine. The CurrentUser key
            // and the roaming folder go away, and the same MachineId and language appear on the
            // machine side.
            Assert.Equal(0, Controller.RunEnableWP(() => false, "/enablewp"));

            Assert.Null(Registry.CurrentUser.OpenSubKey(InstallUtils.ProductRegistryPath));
            using (var key = Registry.LocalMachine.OpenSubKey(InstallUtils.ProductRegistryPath))
                Assert.Equal(machineId, key.GetValue("MachineId"));
            Assert.Equal("de", File.ReadAllText(Path.Combine(InstallUtils.GetOptionsFolder(), "Language.txt")).Trim());
            Assert.False(Directory.Exists(InstallUtils.GetRoamingAppDataWCFolder()));
            Assert.NotNull(Uninstall(Registry.LocalMachine));
            Assert.StartsWith("RUNNING", Service(InstallBitDefenderService.ServiceName));

            // The application was stopped, so a failed download starts it again.
            this.server.Responses["/update/WebCompanion.zip"] = Encoding.UTF8.GetBytes("not a zip");
            // -1 signals failure; the restart line below shows the application was started again
            // after the error.
            Assert.Equal(-1, Controller.RunEnableWP(() => false, "/enablewp"));
            this.AssertStarted("WebCompanion.exe /silent /restart");
        }

        [Fact]
        public void NonAdminInstall_GoesToTheUsersFolderAndKeys()
        {
            Assert.Equal(0, NonAdminController.RunInstallation(() => false, "/nonadmin", "/partner=n1"));

            Assert.True(File.Exists(Run(InstallUtils.GetInstallFolderNonAdmin())));
            Assert.Equal("PartnerId=n1", File.ReadAllText(Path.Combine(InstallUtils.GetNonAdminOptionsFolder(), "ServicePartnerInfo.txt")).Trim());
            using (var key = Uninstall(Registry.CurrentUser))
                Assert.EndsWith("/uninstall /nonadmin", (string)key.GetValue("UninstallString"));
            // No service state file means a non-admin install creates no services.
            Assert.Null(Service(InstallBitDefenderService.ServiceName));
            this.AssertStarted("WebCompanion.exe /afterinstall");
        }

        [Fact]
        public void NonAdminUpdate_ReportsCompletion()
        {
            Assert.Equal(0, NonAdminController.RunInstallation(() => false, "/nonadmin"));
            Assert.Equal(0, NonAdminController.RunUpdate(() => false, "/nonadmin", "/update"));
            this.AssertStarted("WebCompanion.exe /silent /update");
            // Both substrings must be in the same report, so the completion event carries its
            // trigger details.
            Assert.Contains(this.Reports, r => r.Contains("event=complete&state=Complete&scenario=Update") && r.Contains("trigger=Update;owner="));
        }

        [Fact]
        public void NonAdminComponentUpdate_UnpacksTheSearchModule()
        {
            Assert.Equal(0, NonAdminController.RunInstallation(() => false, "/nonadmin"));
            Assert.Equal(0, NonAdminController.RunComponentUpdate(() => false, "/nonadmin", "/componentupdate"));
            Assert.True(File.Exists(Path.Combine(InstallUtils.GetInstallFolderNonAdmin(), "SearchModule", "SearchModule.exe")));
        }

        [Fact]
        public void NonAdminUninstall_RemovesTheUsersInstall()
        {
            Assert.Equal(0, NonAdminController.RunInstallation(() => false, "/nonadmin"));
            Assert.Equal(0, NonAdminController.RunUninstall(() => false, "/nonadmin", "/uninstall"));
            Assert.False(Directory.Exists(InstallUtils.GetInstallFolderNonAdmin()));
            Assert.False(Directory.Exists(InstallUtils.GetNonAdminOptionsFolder()));
            Assert.Null(Uninstall(Registry.CurrentUser));
        }

        [Fact]
        public void InvalidPackage_FailsTheInstall_AndAFailedUpdateRestartsTheApplication()
        {
            Assert.Equal(0, Install());
            // Reports are counted first, so only the ones from the two failing runs are checked
            // below.
            var before = this.Reports.Length;
            this.server.Responses["/update/WebCompanion.zip"] = Encoding.UTF8.GetBytes("not a zip");
            // Preprod serves the same bad bytes, since the "/preprod" switch makes the update
            // download from the preprod URL.
            this.server.Responses["/preprod/WebCompanion.zip"] = this.server.Responses["/update/WebCompanion.zip"];

            // The install fails on the bad package. The preprod update fails too and then restarts
            // the application, keeping its preprod switch.
            Assert.Equal(-1, Controller.RunInstallation(() => false));
            Assert.Equal(-1, Controller.RunUpdate(() => false, "/update", "/preprod"));

            this.AssertStarted("WebCompanion.exe /silent /preprod /restart");
            var failures = this.Reports.Skip(before).ToArray();
            // There is exactly one failure report per failed run.
            Assert.Equal(2, failures.Length);
            Assert.All(failures, r => Assert.Contains("state=Failed", r));
            // The second report names the preprod URL and the number of download tries.
            Assert.Contains("Downloading " + this.server.Url + "/preprod/WebCompanion.zip failed after 10 tries", failures[1]);
        }

        [Fact]
        public void MissingInstall_StopsAnUpdateBeforeItsDownload()
        {
            // Nothing is installed for the user, so the update returns -1 before it requests any
            // zip from the server.
            Assert.Equal(-1, NonAdminController.RunUpdate(() => false, "/nonadmin", "/update"));
            Assert.DoesNotContain(this.server.Requests, r => r.PathAndQuery.EndsWith(".zip"));
        }

        [Fact]
        public void Cancel_StopsBetweenSteps()
        {
            var asked = 0;
            // The callback returns false on calls 1 and 2 and true on call 3. The run then returns
            // 1, meaning cancelled, and asked ends at 3.
            Assert.Equal(1, Controller.RunInstallation(() => ++asked > 2));
            Assert.Equal(3, asked);
            // Cancelling on the third check happens before any package is downloaded.
            Assert.DoesNotContain(this.server.Requests, r => r.PathAndQuery.EndsWith(".zip"));
        }

        private sealed class Step : IInstallationStep
        {
            /// <summary>
            /// The flags make Init or Report throw, and the shared Calls list records the order of
            /// calls across all steps.
            /// </summary>
            public bool FailInit, FailReport;
            public List<string> Calls;
            public void Init() { this.Calls.Add("init"); if (this.FailInit) throw new InvalidOperationException("init failed"); }
            public void Perform() => this.Calls.Add("perform");
            public void Report() { this.Calls.Add("report"); if (this.FailReport) throw new InvalidOperationException("report failed"); }
        }

        [Fact]
        public void InitAndReportFailures_InterruptOnlyWhenAsked()
        {
            var calls = new List<string>();
            // The local function builds new steps for each run, and all of them write into the
            // same calls list.
            IInstallationStep[] Steps() => new IInstallationStep[] { new Step { FailInit = true, Calls = calls }, new Step { FailReport = true, Calls = calls }, new Step { Calls = calls } };

            // With interrupt false, Init and Report failures are not fatal, so all three steps
            // make three calls each: 3 × 3 = 9.
            Assert.Equal(0, NonAdminController.StepExecuter(Steps(), () => false, false));
            Assert.Equal(9, calls.Count);

            calls.Clear();
            // With interrupt true, the first step's Init throws, so the run stops after one "init"
            // and reports the failure with its message.
            Assert.Equal(-1, NonAdminController.StepExecuter(Steps(), () => false, true));
            Assert.Equal(new[] { "init" }, calls);
            Assert.Contains(this.Reports, r => r.Contains("state=Failed") && r.Contains("init failed"));

            calls.Clear();
            // Without the first step, the second step's Report throws after its three calls, so
            // the third step never runs.
            Assert.Equal(-1, Controller.StepExecuter(Steps().Skip(1), () => false, true));
            Assert.Equal(new[] { "init", "perform", "report" }, calls);
            // With interrupt true, the helper rethrows the inner exception as
            // InstallationException.
            Assert.Throws<InstallationException>(() => InstallUtils.SafeCallInterruptable(true, () => throw new IOException("x")));
        }

        [Fact]
        public void CommandLine_SwitchesAndValues()
        {
            // Switches start with '/', match the whole name regardless of case, and take their
            // value after the first '='.
            var args = new CmdLineArgs(new[] { "/PreProd", "/geo=US", "/partner=a=b", "-silent", "/lang=" });
            Assert.True(args.CheckArg("preprod"));
            Assert.True(args.CheckArg("GEO"));
            // A '-' prefix is not treated as a switch.
            Assert.False(args.CheckArg("silent"));
            // A prefix of a switch name does not match it.
            Assert.False(args.CheckArg("ge"));
            Assert.Equal("US", args.GetArgValue("geo"));
            // Only the first '=' splits, so the value keeps its own "=".
            Assert.Equal("a=b", args.GetArgValue("partner"));
            // A switch with no value, a missing switch and an empty value all give an empty
            // string, never null.
            Assert.Equal(string.Empty, args.GetArgValue("preprod"));
            Assert.Equal(string.Empty, args.GetArgValue("missing"));
            Assert.Equal(string.Empty, args.GetArgValue("lang"));
        }
    }
}
