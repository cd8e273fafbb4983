// Stand-in for the WinRT Windows.System.Launcher (Windows only; the projection package is not
// served here). It launches a URI the way a desktop without WinRT does: through the command that
// the registry registers for the URI's scheme under HKEY_CLASSES_ROOT, with %1 replaced by the URI.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Windows.System
{
    public enum LaunchQuerySupportType
    {
        Uri,
        UriForResults
    }

    public enum LaunchQuerySupportStatus
    {
        Available,
        AppNotInstalled,
        AppUnavailable,
        NotSupported,
        Unknown
    }

    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            var command = ReadCommand(uri);
            if (command == null)
            {
                return Task.FromResult(false);
            }

            command = command.Replace("%1", uri.OriginalString);
            var fileEnd = command.StartsWith("\"") ? command.IndexOf('"', 1) : command.IndexOf(' ');
            var fileName = fileEnd < 0 ? command.Trim('"') : command.Substring(0, fileEnd).Trim('"');
            var arguments = fileEnd < 0 ? string.Empty : command.Substring(fileEnd + 1).Trim();
            return Task.Run(() => Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }) != null);
        }

        public static Task<LaunchQuerySupportStatus> QueryUriSupportAsync(Uri uri, LaunchQuerySupportType launchQuerySupportType)
            => Task.FromResult(ReadCommand(uri) == null ? LaunchQuerySupportStatus.AppNotInstalled : LaunchQuerySupportStatus.Available);

        private static string ReadCommand(Uri uri)
        {
            using var key = Registry.ClassesRoot.OpenSubKey(uri.Scheme + @"\shell\open\command");
            return key?.GetValue(string.Empty) as string;
        }
    }
}
