/*
 * Tests the install-configuration flow: a JSON payload appended to a PE-like executable is read,
 * parsed, merged with generated defaults by InstallConfigurationManager, and persisted by
 * FileInstallConfigurationDataStore. A stub data source hands fixed data straight to the manager,
 * and a generator returning null drives the failure path. Every temporary file gets its own
 * GUID-named folder, so tests that reuse a file name do not collide.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using QuareFen.AppCenter.Bootstrapper;
using QuareFen.Configuration.Installer;
using QuareFen.Constants;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Data;
using QuareFen.Installer.Common;
using QuareFen.Logging;
using QuareFen.Windows;
using Xunit;

namespace QuareFen.Tests
{
    public class InstallConfigurationTests
    {
        /// <summary>
        /// Stub source whose TryRead reports false while Data is null, so a bare instance acts as a
        /// source with no data even though Exists returns true.
        /// </summary>
        private sealed class PayloadSource : IInstallConfigurationDataSource
        {
            public InstallConfigurationData Data;
            public bool Exists() => true;
            public bool TryRead(out InstallConfigurationData data) { data = this.Data; return data != null; }
        }

        /// <summary>
        /// Shared by all tests; the tests expect it to yield the product "mobioffice" and the
        /// module list "documents,sheets,slides".
        /// </summary>
        private static readonly DefaultInstallConfigurationDataGenerator Defaults =
            new DefaultInstallConfigurationDataGenerator(InstallConfigurationDataConstants.AppCenterBootstrapperDefaultProductModulesPair);

        /// <summary>
        /// The GUID folder is not created here; callers that write the file directly create it
        /// first.
        /// </summary>
        private static string TempFile(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);

        /// <summary>
        /// A PE-like file with a certificate table offset and the payload, its size and the marker
        /// at the end; x64 writes a PE32+ optional header.
        /// </summary>
        internal static string WriteExeWithPayload(string json, bool x64 = false)
        {
            var path = TempFile("setup.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write(Encoding.ASCII.GetBytes("MZ"));
            // Pads the DOS header to 64 bytes, so the PE signature starts at offset 64.
            writer.Write(new byte[62]);
            writer.Write(Encoding.ASCII.GetBytes("PE\0\0"));
            writer.Write(new byte[20]);
            // 0x10b marks a PE32 optional header and 0x20b a PE32+ one; the padding differs so the
            // next value lands on the certificate table entry, 2+126 = 128 bytes into PE32 and
            // 2+142 = 144 into PE32+.
            writer.Write((ushort)(x64 ? 0x20b : 0x10b));
            writer.Write(new byte[x64 ? 142 : 126]);
            // With 216 bytes before it in the PE32 case (236 for PE32+), offset 300 points into
            // the zero bytes that follow, ahead of the payload.
            writer.Write(300u);
            writer.Write(new byte[300]);
            var payload = Encoding.UTF8.GetBytes(json);
            writer.Write(payload);
            // For "{}" the tail is 2 payload bytes, the 8-byte length, then the 15-byte marker.
            writer.Write((long)payload.Length);
            writer.Write(Encoding.UTF8.GetBytes("QuareFenPayload"));
            return path;
        }

        [Fact]
        public void WithoutPayload_DefaultsAreUsedAndStored()
        {
            var logger = new MobiInstallerLogger();
            var storePath = TempFile("install-configuration-data.json");
            var configuration = new AppCenter.Bootstrapper.Configuration();
            var manager = new InstallConfigurationManager(logger, new JsonInstallConfigurationDataSource(logger, configuration),
                new FileInstallConfigurationDataStore(logger, Defaults, storePath), Defaults);

            // Update returns the configuration to use, so the result replaces the local before
            // InstallerConfiguration is read.
            configuration = new InstallConfigurationUpdater().Update(configuration, manager);

            var data = configuration.InstallerConfiguration;
            Assert.Equal(new[] { "mobioffice" }, data.Products);
            Assert.Equal(new[] { "documents,sheets,slides" }, data.OptionalModules);
            Assert.Equal(MsDeviceId.GetHashedDeviceId(), data.AnalyticsId);
            // Permile is a string holding a number from 0 to 999.
            Assert.InRange(int.Parse(data.Permile), 0, 999);
            // Reads back the file the store wrote to check the persisted data matches what was
            // returned.
            var stored = JsonSerializer.Deserialize(File.ReadAllText(storePath), JsonSourceGenerationContext.Default.InstallConfigurationData);
            Assert.Equal(data.AnalyticsId, stored.AnalyticsId);
            Assert.Equal(data.Products, stored.Products);
        }

        [Fact]
        public void ExecutablePayload_IsReadParsedAndMergedWithDefaults()
        {
            // OptionalModules and Permile are left empty so the merge can be seen filling Permile
            // from the defaults.
            var exe = WriteExeWithPayload("{\"Products\":[\"mobipdf\"],\"OptionalModules\":[],\"Permile\":\"\",\"AnalyticsId\":\"payload-id\",\"GA4QuareFenPrimary\":\"AppCenterBootstrapper\"}");
            Assert.True(new ExePayloadReader(exe).TryReadPayload(out var json));
            Assert.True(new ExePayloadParser().TryParse(json, out var payload));
            // Covers the PE32+ layout separately, since its certificate entry sits 16 bytes
            // further into the optional header.
            Assert.True(new ExePayloadReader(WriteExeWithPayload("{}", x64: true)).TryReadPayload(out var x64Json));
            Assert.Equal("{}", x64Json);

            var storePath = TempFile("data.json");
            var logger = new MobiInstallerLogger();
            var merged = new InstallConfigurationManager(logger, new PayloadSource { Data = payload },
                new FileInstallConfigurationDataStore(logger, Defaults, storePath), Defaults).CreateConfigurationData();

            Assert.Equal(new[] { "mobipdf" }, merged.Products);
            Assert.Equal("payload-id", merged.AnalyticsId);
            Assert.False(string.IsNullOrEmpty(merged.Permile));
            // The merged result, not just the defaults, must reach the store file.
            Assert.Contains("payload-id", File.ReadAllText(storePath));
        }

        [Fact]
        public void PayloadErrors_AreReportedAsNotFound()
        {
            // Malformed JSON yields false and a null result, not an exception.
            Assert.False(new ExePayloadParser().TryParse("{not json", out var data));
            Assert.Null(data);

            var noMarker = TempFile("plain.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(noMarker));
            File.WriteAllBytes(noMarker, new byte[4096]);
            // An existing file without the trailing marker reports no payload.
            Assert.False(new ExePayloadReader(noMarker).TryReadPayload(out _));
            // A missing file throws instead of returning false.
            Assert.Throws<FileNotFoundException>(() => new ExePayloadReader(noMarker + ".missing").TryReadPayload(out _));
        }

        [Fact]
        public void Manager_FailsOnlyWithoutAnyData_AndSurvivesAFailedStore()
        {
            var logger = new MobiInstallerLogger();
            var nullDefaults = new NullGenerator();
            var store = new FileInstallConfigurationDataStore(logger, Defaults, TempFile("x.json"));
            // With no source data and defaults that generate null, the manager has nothing to
            // return and throws.
            Assert.Throws<InvalidOperationException>(() =>
                new InstallConfigurationManager(logger, new PayloadSource(), store, nullDefaults).CreateConfigurationData());

            // The store's folder cannot be created below a file, yet the data is returned.
            var blocker = TempFile("file");
            Directory.CreateDirectory(Path.GetDirectoryName(blocker));
            // Creates a plain file at this path so a later path beneath it cannot become a folder.
            File.WriteAllText(blocker, "");
            var data = new InstallConfigurationManager(logger, new PayloadSource(),
                new FileInstallConfigurationDataStore(logger, Defaults, Path.Combine(blocker, "data.json")), Defaults).CreateConfigurationData();
            Assert.Equal(new[] { "mobioffice" }, data.Products);
        }

        private sealed class NullGenerator : IInstallConfigurationDataGenerator
        {
            /// <summary>
            /// Always returns null, standing in for a generator that produces nothing.
            /// </summary>
            public InstallConfigurationData Generate() => null;
        }
    }
}
