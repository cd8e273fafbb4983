using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace WebCompanionInstaller.Utils
{
    internal static class ZipUtils
    {
        /// <summary>
        /// True when the file downloaded from the address is a zip whose entries all read back.
        /// </summary>
        public static bool IsZipValid(string url, string filePath)
        {
            try
            {
                using var archive = ZipFile.OpenRead(filePath);
                foreach (var entry in archive.Entries)
                {
                    using var stream = entry.Open();
                    stream.CopyTo(Stream.Null);
                }

                return true;
            }
            catch (System.Exception e)
            {
                Trace.WriteLine($"Invalid package '{filePath}' from '{url}': {e.Message}");
                return false;
            }
        }
    }
}
