/*
 * Prepares a run's machine data before anything changes: the machine and install ids are read from
 * the product key or created there, then sent with the version to the feature-flags server to set
 * IsWebProtection. The runtime is checked, and for an update an existing Uninstall entry is
 * required as well. The ids land in the shared CommunicationUtils.DataCollector, so
 * GenerateInstallMachineIds must run before GetFeatureFlagDataStep and before any report or
 * thank-you page that carries them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using WebCompanionInstaller.Exception;
using WebCompanionInstaller.Utils;

namespace WebCompanionInstaller.AppCore
{
    /// <summary>
    /// Creates the machine and install ids once and keeps them in the product's key.
    /// </summary>
    internal class GenerateInstallMachineIds : InstallationStep
    {
        /// <summary>
        /// The command line; with /nonadmin the product key is opened under the current user
        /// instead of the local machine.
        /// </summary>
        private readonly string[] args;

        public GenerateInstallMachineIds(string[] args)
        {
            this.args = args;
        }

        public override void Perform()
        {
            // OpenProductKey creates the key when absent, so even the first run on a machine has a
            // place to store the ids.
            using var key = InstallUtils.OpenProductKey(this.args);
            CommunicationUtils.DataCollector.MachineId = ReadOrCreate(key, "MachineId");
            CommunicationUtils.DataCollector.InstallId = ReadOrCreate(key, "InstallId");
        }

        private static string ReadOrCreate(RegistryKey key, string name)
        {
            // A missing value, or one of a non-string kind, counts as absent and is replaced; an
            // existing id is kept, so the ids stay the same across installs and updates.
            if (key.GetValue(name) is not string value)
            {
                // The "N" format gives 32 hex digits without hyphens.
                value = Guid.NewGuid().ToString("N");
                key.SetValue(name, value);
            }

            return value;
        }
    }

    /// <summary>
    /// Reads this install's feature flags; an unreachable server leaves the defaults.
    /// </summary>
    internal class GetFeatureFlagDataStep : InstallationStep
    {
        public GetFeatureFlagDataStep(string[] args)
        {
        }

        public override void Perform()
        {
            try
            {
                // The ids are empty strings here unless GenerateInstallMachineIds has run before.
                var url = $"{CommunicationUtils.FeatureFlagsUrl}?machineId={CommunicationUtils.DataCollector.MachineId}" +
                    $"&installId={CommunicationUtils.DataCollector.InstallId}&version={CommunicationUtils.DataCollector.Version}";
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                // Blocks on the request; a timeout, an HTTP error or malformed JSON throws and
                // falls to the catch below.
                var flags = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(client.GetStringAsync(url).GetAwaiter().GetResult());
                // Only a JSON true sets the flag; a missing key, false, the string "true" or a
                // number all leave it false, and this line replaces any earlier value of the flag.
                CommunicationUtils.ServiceDataCollector.IsWebProtection = flags.TryGetValue("IsWebProtection", out var wp) && wp is true;
                Trace.WriteLine("IsWebProtection=" + CommunicationUtils.ServiceDataCollector.IsWebProtection);
            }
            catch (System.Exception e)
            {
                // Every failure, building the URL included, is swallowed, so this step never stops
                // the install.
                Trace.WriteLine("Feature flags not read, the defaults stay: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The runtime an install needs: .NET Framework 4.8 on Windows, a 4.x runtime elsewhere.
    /// </summary>
    internal class PrerequisitesStep : InstallationStep
    {
        public override void Perform()
        {
            // Only on Windows is the registry consulted; elsewhere only the runtime's major
            // version is compared.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
                // A missing key, a missing value or a non-integer value fails the check just as a
                // lower number does; 528040 is the lowest Release the message's 4.8 accepts.
                if (!(key?.GetValue("Release") is int release && release >= 528040))
                {
                    throw new InstallationException(".NET Framework 4.8 is not installed.");
                }
            }
            else if (Environment.Version.Major < 4)
            {
                throw new InstallationException("A 4.x runtime is needed.");
            }
        }
    }

    /// <summary>
    /// An update needs what an install needs and an installed product, admin or non-admin.
    /// </summary>
    internal class UpdatePrerequisiteStep : PrerequisitesStep
    {
        public UpdatePrerequisiteStep(string[] args)
        {
        }

        public override void Perform()
        {
            // The runtime check comes first, so a missing runtime is reported before a missing
            // product.
            base.Perform();
            using var machine = Registry.LocalMachine.OpenSubKey(InstallUtils.UninstallRegistryPath);
            using var user = Registry.CurrentUser.OpenSubKey(InstallUtils.UninstallRegistryPath);
            // An entry in either hive is enough, so an admin and a non-admin install both pass.
            if (machine == null && user == null)
            {
                throw new InstallationException("Web Companion is not installed.");
            }
        }
    }
}
