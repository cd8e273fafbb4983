/*
 * Static helpers for the WPF app. They cover version strings, a cached design-time check, process
 * lookups by id and bringing a process's main window forward through user32 calls. Both
 * BringWindowToFront overloads go through BringWindowToFrontCore, which restores a minimized
 * window before activating it. Most process checks take a snapshot of the running processes and
 * compare process names. The only shared state is the cached design-time flag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using QuareFen.Utils;

namespace QuareFen.Wpf.Utils
{
    public static class ApplicationUtils
    {
        [DllImport("user32.dll", EntryPoint = "IsIconic")]

        public static extern bool IsIconic(IntPtr windowHandle);
        private const int ShowWindowRestoreCommand = 9;
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr windowHandle);
        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr windowHandle, int showCommand);
        private static bool? _isDesignTime;

        /// <summary>
        /// Drops the first four characters of the method name, so an accessor named get_Title gives
        /// "Title". A name shorter than four characters makes Substring throw.
        /// </summary>
        public static string GetPropertyName(this MethodBase methodBase) => methodBase.Name.Substring(4);

        public static string GetApplicationVersion() => GetCurrentApplicationVersion().ToString();
        public static string GetBuildNumber() => GetCurrentApplicationVersion().Build.ToString();
        public static Version GetCurrentApplicationVersion() => ApplicationVersion.GetCurrentApplicationVersion();

        public static string GetProductVersion() => FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
        public static bool IsDesignTime()
        {
            try
            {
                // The first answer is cached for the life of the process, so later changes are
                // never seen.
                if (_isDesignTime.HasValue)
                    return _isDesignTime.Value;

                // Before a main window exists, the answer comes from whether the command line
                // contains the text XDesProc.exe.
                if (Application.Current.MainWindow == null)
                {
                    if (Environment.CommandLine.Contains("XDesProc.exe"))
                        _isDesignTime = true;
                    else
                        _isDesignTime = false;
                }
                else
                    _isDesignTime = DesignerProperties.GetIsInDesignMode(Application.Current.MainWindow);

                return _isDesignTime.Value;
            }
            catch
            {
                // Any exception, such as a null Application.Current outside a WPF application, is
                // taken to mean design time, and that answer is cached too.
                _isDesignTime = true;
            }

            return _isDesignTime.Value;
        }

        public static bool BringWindowToFront(int processId)
        {
            // GetProcessById throws when no process has this id; this overload does not catch it.
            Process process = Process.GetProcessById(processId);
            return BringWindowToFront(process);
        }

        public static bool BringWindowToFront(Process process)
        {
            return BringWindowToFrontCore(process);
        }

        public static bool ProcessExists(int processId)
        {
            // Looking the id up in a full process list, rather than calling GetProcessById, turns
            // a missing id into false instead of an exception.
            Process[] processes = Process.GetProcesses();
            var process = processes.FirstOrDefault(proc => proc.Id == processId);
            return process != null;
        }

        public static bool IsCurrentAppProcess(int processId)
        {
            Process[] processes = Process.GetProcesses();
            var process = processes.FirstOrDefault(proc => proc.Id == processId);
            string currentAppProcessName = Process.GetCurrentProcess().ProcessName;
            // Only names are compared, so another running instance of the same executable also
            // counts as the current app.
            if (process != null && process.ProcessName == currentAppProcessName)
            {
                return true;
            }

            return false;
        }

        public static bool FindProcessWithCurrentProcessName(int processId, out Process process)
        {
            process = null;
            try
            {
                // An id of -1 gives false without a lookup. A missing or exited process throws
                // inside the try block, and that also gives false.
                if (processId != -1)
                {
                    process = Process.GetProcessById(processId);
                    if (process != null && process.ProcessName == Process.GetCurrentProcess().ProcessName)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsOfficeSuiteProcess(int processId)
        {
            Process[] processes = Process.GetProcesses();
            var process = processes.FirstOrDefault(proc => proc.Id == processId);
            // Exact, case-sensitive match against four fixed process names.
            if (process != null && (process.ProcessName == "MobiDocs"
                || process.ProcessName == "MobiSheets"
                || process.ProcessName == "MobiSlides"
                || process.ProcessName == "MobiPDFViewer"))
            {
                return true;
            }

            return false;
        }

        public static string GetExePath()
        {
            Process process = Process.GetCurrentProcess();

            return process.MainModule.FileName;
        }

        static bool BringWindowToFrontCore(Process process)
        {
            // A process with no main window handle gives false, and no window is touched.
            if (process != null && process.MainWindowHandle != IntPtr.Zero)
            {
                IntPtr appWindowHandle = process.MainWindowHandle;
                // A minimized window is first restored with show command 9. The method returns
                // true whatever SetForegroundWindow reports.
                if (IsIconic(appWindowHandle))
                    ShowWindowAsync(appWindowHandle, ShowWindowRestoreCommand);

                SetForegroundWindow(appWindowHandle);

                return true;
            }
            return false;
        }
    }
}
