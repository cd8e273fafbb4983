// Stand-in for WinRT's metadata, package-identity, system-identification and cryptography
// helpers (Windows only; the projection package is not served here). It answers as a machine
// without WinRT and without package identity: no WinRT type or method is present.
using System;
using System.Text;

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        public static bool IsTypePresent(string typeName) => false;

        public static bool IsMethodPresent(string typeName, string methodName) => false;
    }
}

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string Name { get; set; }
        public string PublisherId { get; set; }
        public string FamilyName => $"{this.Name}_{this.PublisherId}";
    }

    public class Package
    {
        public PackageId Id { get; set; }

        public static Package Current => throw new InvalidOperationException("The process has no package identity.");
    }
}

namespace Windows.System.Profile
{
    public class SystemIdentificationInfo
    {
        public byte[] Id { get; set; }
    }

    public static class SystemIdentification
    {
        public static SystemIdentificationInfo GetSystemIdForPublisher() => throw new PlatformNotSupportedException();
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static string EncodeToHexString(byte[] buffer)
        {
            var builder = new StringBuilder();
            foreach (var b in buffer)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
