using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace WebCompanionInstaller.Utils
{
    /// <summary>
    /// The owner of a process, and starting a program as the user signed in at the console.
    /// </summary>
    internal static class ProcessAsUser
    {
        /// <summary>
        /// DOMAIN\user from WMI on Windows; elsewhere the user name that ps gives.
        /// </summary>
        public static string GetProcessOwner(int processId)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                using var ps = Process.Start(new ProcessStartInfo("ps", $"-o user= -p {processId}") { UseShellExecute = false, RedirectStandardOutput = true });
                var user = ps.StandardOutput.ReadToEnd().Trim();
                ps.WaitForExit();
                return user;
            }

            using var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {processId}");
            foreach (ManagementObject process in searcher.Get())
            {
                var owner = new string[2];
                if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0)
                {
                    return owner[1] + "\\" + owner[0];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Starts the program in the session of the user at the console, with that user's token;
        /// the calling process must run as the system account.
        /// </summary>
        public static void StartAsUser(string fileName, string arguments, string userName)
        {
            Trace.WriteLine($"Starting '{fileName}' as the console user {userName}");
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var startup = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = @"winsta0\default" };
                if (!CreateProcessAsUser(token, null, $"\"{fileName}\" {arguments}", IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero,
                    System.IO.Path.GetDirectoryName(fileName), ref startup, out var info))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                CloseHandle(info.hProcess);
                CloseHandle(info.hThread);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
