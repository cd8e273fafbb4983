using System;
using Microsoft.Win32;

namespace QuareFen.Windows
{
    public static class WindowsVersion
    {
        /// <summary>
        /// Windows 10, version 1809, the first that installs .appinstaller packages with their
        /// dependencies.
        /// </summary>
        public static readonly Version MinSupportedVersion = new Version(10, 0, 17763);

        /// <summary>
        /// The version is read from the registry, since without a manifest .NET Framework reports
        /// 6.2 on every later Windows. Windows 7 and 8 lack the major and minor values and count
        /// as 6.1. Other platforms than Windows NT count as supported.
        /// </summary>
        public static bool IsCurrentWindowsVersionSupported()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return true;
            }

            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var version = new Version(
                Convert.ToInt32(key?.GetValue("CurrentMajorVersionNumber") ?? 6),
                Convert.ToInt32(key?.GetValue("CurrentMinorVersionNumber") ?? 1),
                Convert.ToInt32(key?.GetValue("CurrentBuildNumber") ?? "0"));
            return version >= MinSupportedVersion;
        }
    }
}
