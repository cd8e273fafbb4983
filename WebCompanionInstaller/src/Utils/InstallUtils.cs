/*
 * Supplies the paths, names and registry helpers the steps share. Every folder is built from a
 * Windows special folder plus fixed names each time it is asked for, so it follows the current
 * user and machine: admin installs live under Program Files and ProgramData, non-admin ones under
 * the user's local and roaming application data. The /nonadmin switch chooses between these and
 * between the machine and user hives, and RunAndWait and SafeCallInterruptable are the common ways
 * steps start programs and contain failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using WebCompanionInstaller.Exception;

namespace WebCompanionInstaller.Utils
{
    /// <summary>
    /// The folders, names and registry keys of the installation, and helpers the steps share.
    /// </summary>
    internal static class InstallUtils
    {
        public const string WcProcessName = "WebCompanion";
        public const string SearchFolderName = "Search";
        public const string SearchModulePackageName = "SearchModule.zip";
        public const string PackageName = "WebCompanion.zip";
        public const string ProductRegistryPath = @"SOFTWARE\Melraria\WebCompanion";
        public const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\WebCompanion";

        private const string CompanyFolderName = "Melraria";

        /// <summary>
        /// The parts are joined first, so a root folder with parts "A" and "B" gives the root
        /// followed by A\B.
        /// </summary>
        private static string Folder(Environment.SpecialFolder root, params string[] parts)
            => Path.Combine(Environment.GetFolderPath(root), Path.Combine(parts));

        /// <summary>
        /// The admin install folder; the Application and Service folders sit inside it.
        /// </summary>
        public static string GetInstallFolder() => Folder(Environment.SpecialFolder.ProgramFiles, CompanyFolderName, WcProcessName);
        public static string GetWcRunFolder() => Path.Combine(GetInstallFolder(), "Application");
        public static string GetServiceRunFolder() => Path.Combine(GetInstallFolder(), "Service");
        /// <summary>
        /// The non-admin install lives under the user's local Programs folder, without the company
        /// folder.
        /// </summary>
        public static string GetInstallFolderNonAdmin() => Folder(Environment.SpecialFolder.LocalApplicationData, "Programs", WcProcessName);
        public static string GetWcRunFolderNonAdmin() => Path.Combine(GetInstallFolderNonAdmin(), "Application");
        public static string GetLocalAppDataFolder() => Folder(Environment.SpecialFolder.LocalApplicationData, CompanyFolderName);
        public static string GetLocalAppDataWCFolder() => Path.Combine(GetLocalAppDataFolder(), WcProcessName);
        public static string GetRoamingAppDataMelrariaFolder() => Folder(Environment.SpecialFolder.ApplicationData, CompanyFolderName);
        public static string GetRoamingAppDataWCFolder() => Path.Combine(GetRoamingAppDataMelrariaFolder(), WcProcessName);
        public static string GetRoamingAppDataSearchFolder() => Path.Combine(GetRoamingAppDataMelrariaFolder(), SearchFolderName);
        public static string GetMelrariaProgramDataFolder() => Folder(Environment.SpecialFolder.CommonApplicationData, CompanyFolderName);
        public static string GetWCProgramDataFolder() => Path.Combine(GetMelrariaProgramDataFolder(), WcProcessName);
        public static string GetSearchProgramDataFolder() => Path.Combine(GetMelrariaProgramDataFolder(), SearchFolderName);
        public static string GetOptionsFolder() => Path.Combine(GetWCProgramDataFolder(), "Options");
        public static string GetAppDataOptionsFolder() => Path.Combine(GetRoamingAppDataWCFolder(), "Options");
        /// <summary>
        /// Non-admin options use the current user's roaming options folder.
        /// </summary>
        public static string GetNonAdminOptionsFolder() => GetAppDataOptionsFolder();

        /// <summary>
        /// The options folder of the install the arguments describe.
        /// </summary>
        public static string GetOptionsFolder(string[] args)
            => new CmdLineArgs(args).CheckArg("nonadmin") ? GetNonAdminOptionsFolder() : GetOptionsFolder();

        /// <summary>
        /// The machine's key for an admin install, the user's for a non-admin one.
        /// </summary>
        public static RegistryKey GetRoot(string[] args)
            => new CmdLineArgs(args).CheckArg("nonadmin") ? Registry.CurrentUser : Registry.LocalMachine;

        /// <summary>
        /// Creates the key when absent; the caller owns the returned key and must dispose it.
        /// </summary>
        public static RegistryKey OpenProductKey(string[] args) => GetRoot(args).CreateSubKey(ProductRegistryPath);

        /// <summary>
        /// Only makes the path absolute against the current directory; it deletes nothing.
        /// </summary>
        public static string fullPathToBeDeleted(string path) => Path.GetFullPath(path);

        /// <summary>
        /// Both checks go by the service name only, not by its files.
        /// </summary>
        public static bool CheckIfVPNServiceExists() => ServiceUtils.isServiceExist(AppCore.InstallVPNService.ServiceName);

        public static bool CheckIfWebProtectionInstalled() => ServiceUtils.isServiceExist(AppCore.InstallBitDefenderService.ServiceName);

        /// <summary>
        /// Runs the command, without a window unless told otherwise, waits for it and returns its
        /// exit code.
        /// </summary>
        public static int RunAndWait(string fileName, string arguments, bool hideWindow = true)
        {
            // CreateNoWindow takes effect because UseShellExecute is false; Process.Start throws
            // Win32Exception when the file cannot be started.
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = hideWindow });
            // Waits without a time limit.
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Runs the action; a failure is traced and, when interrupt is set, rethrown as an
        /// InstallationException.
        /// </summary>
        public static void SafeCallInterruptable(bool interrupt, Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception e)
            {
                // The full exception text, stack included, is traced before any rethrow.
                Trace.WriteLine("Error: " + e);
                if (interrupt)
                {
                    // An InstallationException is rethrown as it is, any other is wrapped with its
                    // message and kept as the inner exception; without interrupt the failure ends
                    // here and the run goes on.
                    throw e as InstallationException ?? new InstallationException(e.Message, e);
                }
            }
        }
    }
}
