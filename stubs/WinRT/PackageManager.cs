// Stand-in for the WinRT package deployment API, Windows.Management.Deployment (Windows only; the
// projection package is not served here). It downloads the package and its dependencies, reads
// the identity from the package's manifest and records the package as installed for the current
// user in a folder under the local application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    [Flags]
    public enum DeploymentOptions
    {
        None = 0,
        ForceApplicationShutdown = 1
    }

    public struct DeploymentProgress
    {
        public uint percentage;
    }

    public class DeploymentResult
    {
        public string ErrorText { get; set; }
        public Exception ExtendedErrorCode { get; set; }
        public bool IsRegistered { get; set; }
    }

    public class PackageManager
    {
        private static readonly string PackagesFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinRTStandIn", "Packages");

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            var path = Path.Combine(PackagesFolder, packageFamilyName);
            if (!File.Exists(path))
            {
                return Enumerable.Empty<Package>();
            }

            var parts = packageFamilyName.Split('_');
            return new[] { new Package { Id = new PackageId { Name = parts[0], PublisherId = parts[1] } } };
        }

        public async Task<DeploymentResult> AddPackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris,
            DeploymentOptions deploymentOptions, IProgress<DeploymentProgress> progress, CancellationToken cancellationToken)
        {
            try
            {
                var uris = dependencyPackageUris.Append(packageUri).ToArray();
                byte[] package = null;
                using var httpClient = new HttpClient();
                for (var i = 0; i < uris.Length; i++)
                {
                    package = await httpClient.GetByteArrayAsync(uris[i]).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new DeploymentProgress { percentage = (uint)(100 * (i + 1) / uris.Length) });
                }

                var identity = ReadIdentity(package);
                Directory.CreateDirectory(PackagesFolder);
                var familyName = $"{identity.Attribute("Name")?.Value}_{PublisherId(identity.Attribute("Publisher")?.Value ?? string.Empty)}";
                File.WriteAllText(Path.Combine(PackagesFolder, familyName), identity.Attribute("Version")?.Value ?? string.Empty);
                return new DeploymentResult { IsRegistered = true };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return new DeploymentResult { ErrorText = e.Message, ExtendedErrorCode = e };
            }
        }

        private static XElement ReadIdentity(byte[] package)
        {
            using var archive = new ZipArchive(new MemoryStream(package));
            var manifest = archive.GetEntry("AppxManifest.xml") ?? archive.GetEntry("AppxMetadata/AppxBundleManifest.xml")
                ?? throw new InvalidDataException("The package has no manifest.");
            using var stream = manifest.Open();
            return XDocument.Load(stream).Root.Elements().First(e => e.Name.LocalName == "Identity");
        }

        /// <summary>
        /// The first 64 bits of the SHA-256 of the UTF-16 publisher, padded to 65 bits and
        /// written in 13 characters of base 32.
        /// </summary>
        private static string PublisherId(string publisher)
        {
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(Encoding.Unicode.GetBytes(publisher));
            var bits = string.Concat(hash.Take(8).Select(b => Convert.ToString(b, 2).PadLeft(8, '0'))) + "0";
            const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
            return string.Concat(Enumerable.Range(0, 13).Select(i => alphabet[Convert.ToInt32(bits.Substring(i * 5, 5), 2)]));
        }
    }
}
