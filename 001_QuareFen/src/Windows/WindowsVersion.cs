using System;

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
        /// Other platforms than Windows NT count as supported, so the setup can be followed
        /// where it is built.
        /// </summary>
        public static bool IsCurrentWindowsVersionSupported()
        {
            var os = Environment.OSVersion;
            return os.Platform != PlatformID.Win32NT || os.Version >= MinSupportedVersion;
        }
    }
}
