/*
 * Supplies a stable per-user device identifier and a hashed form of it. The first GetDeviceId call
 * runs ReadDeviceId once for the whole process. It tries a legacy registry value first, then an
 * AES-encrypted hidden file under the user profile, then a newly generated ID saved to that file.
 * As a last resort it writes a generated ID to the registry. A new ID joins a system ID for the
 * publisher, or a random GUID, to the SHA-256 hex of the domain and user name.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using QuareFen.Constants;
using QuareFen.Hash;
using QuareFen.Logging;
using Windows.Foundation.Metadata;
using Windows.Security.Cryptography;
using Windows.System.Profile;

namespace QuareFen.Windows
{
    public static class MsDeviceId
    {
        /// <summary>
        /// ExecutionAndPublication lets only one thread run ReadDeviceId. The result, or an
        /// exception it throws, is cached and returned on every later call.
        /// </summary>
        private static Lazy<string> deviceIdLazy = new Lazy<string>(() => ReadDeviceId(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static string GetDeviceId() => deviceIdLazy.Value;

        public static string GetHashedDeviceId()
        {
            var deviceId = GetDeviceId();

            using (var md5 = MD5.Create())
            {
                // Guid's byte-array constructor reorders the first eight bytes, so the text is not
                // the hash's hex in order. An empty device ID makes ComputeAsUUID throw.
                var hashedDeviceId = md5.ComputeAsUUID(deviceId);
                return hashedDeviceId;
            }
        }

        public static string ReadDeviceId()
        {
            var deviceIdService = new DeviceIdService();

            // A legacy registry value, when present, wins, so the file is never consulted once the
            // registry holds an ID.
            if (deviceIdService.TryReadStoredDeviceIdLegacy(out var storedDeviceIdLegacy))
            {
                return storedDeviceIdLegacy;
            }

            if (deviceIdService.TryReadStoredDeviceId(out var storedDeviceId))
            {
                return storedDeviceId;
            }

            if (deviceIdService.TryGenerateAndStoreNewDeviceId(out var deviceIdGenerated))
            {
                return deviceIdGenerated;
            }

            // Used only when the file could not be written; registry errors here are not caught
            // and escape from ReadDeviceId.
            return deviceIdService.GenerateAndStoreDeviceIdLegacy();
        }

        /// <summary>
        /// Holds no state besides the cached file path; ReadDeviceId creates a fresh instance per
        /// call.
        /// </summary>
        private class DeviceIdService
        {
            // Static AES key and IV
            private static readonly byte[] AesKey = Encoding.UTF8.GetBytes("YOUR_AES_KEY_16B");
            /// <summary>
            /// Key and IV are constant, so a file written by one run decrypts in the next. Changing
            /// either makes existing files fail to decrypt, which leads TryReadStoredDeviceId to
            /// delete them and a new ID to be generated.
            /// </summary>
            private static readonly byte[] AesIV = Encoding.UTF8.GetBytes("YOUR_AES_IV_16BY");

            /// <summary>
            /// Full path including the root hive, as Registry.GetValue and SetValue expect, so the
            /// value lives under the current user.
            /// </summary>
            private const string LegacyRegistryKeyName = "HKEY_CURRENT_USER\\SOFTWARE\\QuareFen";
            private const string RegistryKeyDeviceId = "did";
            private const string DeviceIdFileName = "device-id";

            private string quarefenDeviceIdFilePath;
            private string QuareFenDeviceIdFilePath
            {
                get
                {
                    // Built once and cached; resolves to <user profile>\.quarefen\device-id.
                    if (quarefenDeviceIdFilePath == null)
                    {
                        // Get the user profile folder
                        string userProfileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        // This is the same folder under which Log.InitLog creates its logs
                        // subfolder.
                        var quareFenFolderPath = Path.Combine(userProfileFolder, DirectoryConstants.QuareFenUserDirectoryName);

                        quarefenDeviceIdFilePath = Path.Combine(quareFenFolderPath, DeviceIdFileName);
                    }

                    return quarefenDeviceIdFilePath;
                }
            }

            public bool TryReadStoredDeviceIdLegacy(out string deviceId)
            {
                deviceId = null;
                bool result = false;

                try
                {
                    // With a null default, a missing key and a missing value both return null; a
                    // value stored as a non-string type is also treated as absent.
                    object value = Registry.GetValue(LegacyRegistryKeyName, RegistryKeyDeviceId, null);
                    if (value is string storedDeviceId)
                    {
                        Log.WriteDebug(nameof(MsDeviceId), $"Legacy DeviceID was found.");

                        result = true;
                        deviceId = storedDeviceId;
                    }
                }
                catch (Exception e)
                {
                    // Errors are only logged; returning false lets ReadDeviceId move on to the
                    // file.
                    Log.WriteError(nameof(MsDeviceId), $"Un error has occured while reading DeviceID from Registry: {e}");
                }

                return result;
            }

            /// <summary>
            /// Retrieves the stored device ID from the QuareFen folder.
            /// </summary>
            /// <returns>
            /// True if a stored device ID was read and decrypted; otherwise false.
            /// </returns>
            public bool TryReadStoredDeviceId(out string deviceId)
            {
                string storedDeviceId = null;

                try
                {
                    // IO and access errors inside are retried. After ten failed attempts the
                    // wrapper returns false, storedDeviceId stays null and the method reports
                    // failure. Other exceptions reach the outer catch.
                    TryExecuteWithRetriesOnUnauthorizedAndIOException(action: () =>
                    {
                        try
                        {
                            // A missing file is not an error: the ID stays null and the caller
                            // goes on to generate one.
                            if (File.Exists(QuareFenDeviceIdFilePath))
                            {
                                byte[] encryptedDeviceId;

                                // FileShare.Read lets other readers in, but the open fails with
                                // IOException while another handle is writing, and the retry
                                // absorbs that.
                                using (FileStream fileStream = new FileStream(QuareFenDeviceIdFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    long fileLength = fileStream.Length;
                                    encryptedDeviceId = new byte[fileLength];

                                    int read;
                                    int offset = 0;
                                    // Read may return fewer bytes than asked, so the loop advances
                                    // the offset until Read returns zero at the end of the file.
                                    while ((read = fileStream.Read(encryptedDeviceId, offset, encryptedDeviceId.Length - offset)) > 0)
                                    {
                                        offset += read;
                                    }
                                }

                                storedDeviceId = Decrypt(encryptedDeviceId);
                            }
                        }
                        catch (CryptographicException e)
                        {
                            // Undecryptable content is treated as corrupt: the file is deleted so
                            // that the generate step writes a fresh one, and the ID stays null.
                            Log.WriteError(nameof(DeviceIdService), $"An error occurred while decrypting DeviceId: {e}");

                            TryExecuteWithRetriesOnUnauthorizedAndIOException(() =>
                            {
                                File.Delete(QuareFenDeviceIdFilePath);
                            });
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.WriteError(nameof(DeviceIdService), $"An error occurred while reading the Device ID from the file: {e}");
                }

                deviceId = storedDeviceId;
                // Success only means some text was decrypted; its format is not checked.
                var success = deviceId != null;

                return success;
            }

            public string GenerateAndStoreDeviceIdLegacy()
            {
                // There is no try here, so a failure in Registry.SetValue propagates to the
                // caller.
                string generatedDeviceId = GenerateNewDeviceId();

                Registry.SetValue(LegacyRegistryKeyName, RegistryKeyDeviceId, generatedDeviceId);

                return generatedDeviceId;
            }

            public bool TryGenerateAndStoreNewDeviceId(out string deviceId)
            {
                deviceId = null;
                // Generated before the retry loop, so every attempt writes the same ID.
                string generatedDeviceId = GenerateNewDeviceId();

                string deviceIdReadOrCreated = null;

                try
                {
                    TryExecuteWithRetriesOnUnauthorizedAndIOException(action: () =>
                    {
                        // Reading again first keeps an ID saved by another process since
                        // ReadDeviceId's own read, and the new one is discarded. The inner read
                        // catches its own errors, so the outer retry only repeats on failures of
                        // the write below.
                        if (TryReadStoredDeviceId(out deviceIdReadOrCreated))
                        {
                            // NOTE: deviceIdReadOrCreated contains a stored value
                        }
                        else
                        {
                            StoreDeviceIdInFile(generatedDeviceId);
                            deviceIdReadOrCreated = generatedDeviceId;
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.WriteError(nameof(DeviceIdService), $"Failed when trying to store newly generated DeviceId: {e}");
                }

                // Null here when retries ran out or a non-IO error occurred, which sends
                // ReadDeviceId to the registry fallback.
                deviceId = deviceIdReadOrCreated;
                var success = deviceId != null;

                return success;
            }

            /// <summary>
            /// Generates a new device ID from the system ID for the publisher (or a random GUID) and the hashed user ID.
            /// </summary>
            /// <returns>Generated device ID string.</returns>
            private string GenerateNewDeviceId()
            {
                // Get the User ID
                string userId = Environment.UserDomainName + "\\" + Environment.UserName;

                string systemId = null;
                try
                {
                    // Where this API is absent, the ID falls back to a random GUID.
                    if (ApiInformation.IsMethodPresent("Windows.System.Profile.SystemIdentification", "GetSystemIdForPublisher"))
                    {
                        var systemIdInfo = SystemIdentification.GetSystemIdForPublisher();
                        systemId = CryptographicBuffer.EncodeToHexString(systemIdInfo.Id);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteError(nameof(DeviceIdService), $"An error occurred while trying to generate systemId using WinRT API: {e}");
                }

                if (systemId == null)
                {
                    // A random GUID differs on every generation, so only the stored copy keeps the
                    // ID stable across runs.
                    systemId = Guid.NewGuid().ToString();
                }

                // Combine the strings and return the device ID
                return FormatDeviceIdString(systemId, ComputeSha256Hash(userId));
            }

            private bool TryExecuteWithRetriesOnUnauthorizedAndIOException(Action action)
            {
                // Ten attempts with a 150 ms sleep after each failure, so a persistent IO or
                // access error blocks for about 1.5 seconds before false is returned. Any other
                // exception type escapes on the first attempt.
                const int maxRetries = 10;
                var retryNumber = 0;

                while (retryNumber < maxRetries)
                {
                    try
                    {
                        action.Invoke();
                        return true;
                    }
                    catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                    {
                        Thread.Sleep(150);
                        retryNumber++;
                    }
                }

                return false;
            }

            private byte[] Encrypt(string value)
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = AesKey;
                    aes.IV = AesIV;

                    ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                    using (MemoryStream memoryStream = new MemoryStream())
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(cryptoStream, Encoding.UTF8))
                        {
                            writer.Write(value);
                        }
                        // ToArray is called after disposing the writer closes the CryptoStream,
                        // which writes the final padded block; reading the array earlier would
                        // miss that block. MemoryStream still allows ToArray once it is closed.
                        return memoryStream.ToArray();
                    }
                }
            }

            private string Decrypt(byte[] encryptedData)
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = AesKey;
                    aes.IV = AesIV;

                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    using (MemoryStream memoryStream = new MemoryStream(encryptedData))
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    using (StreamReader reader = new StreamReader(cryptoStream, Encoding.UTF8))
                    {
                        // A wrong key or damaged data usually surfaces here as a
                        // CryptographicException on the final block, which TryReadStoredDeviceId
                        // catches.
                        return reader.ReadToEnd();
                    }
                }
            }

            /// <summary>
            /// Stores the specified device ID, encrypted, in a hidden file in the QuareFen folder.
            /// </summary>
            private void StoreDeviceIdInFile(string deviceId)
            {
                // Adds hidden attribute to directory

                string quareFenFolderPath = Path.GetDirectoryName(QuareFenDeviceIdFilePath);

                // Hidden is set only when this method creates the folder. A folder that already
                // exists, for example one made by Log.InitLog for its logs, keeps its attributes.
                if (!Directory.Exists(quareFenFolderPath))
                {
                    // Step 1: Create the directory
                    Directory.CreateDirectory(quareFenFolderPath);

                    // Step 2: Make the directory hidden
                    File.SetAttributes(quareFenFolderPath, File.GetAttributes(quareFenFolderPath) | FileAttributes.Hidden);
                }

                // Encrypt the device ID using AES
                byte[] encryptedDeviceId = Encrypt(deviceId);

                // Write the encrypted device ID to the file
                File.WriteAllBytes(QuareFenDeviceIdFilePath, encryptedDeviceId);

                // Make the file hidden by setting the hidden attribute
                FileAttributes attributes = File.GetAttributes(QuareFenDeviceIdFilePath);
                // WriteAllBytes has replaced any earlier content; the hidden flag is added on top
                // of the file's current attributes.
                attributes |= FileAttributes.Hidden;
                File.SetAttributes(QuareFenDeviceIdFilePath, attributes);
            }

            /// <summary>
            /// Computes the SHA256 hash of the specified string and returns it as a hexadecimal string.
            /// </summary>
            private string ComputeSha256Hash(string rawData)
            {
                // SHA-256 yields 32 bytes, so the hex string is always 64 characters.
                using (SHA256 sha256Hash = SHA256.Create())
                {
                    // Compute the hash of the input string
                    byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                    // Convert the byte array to a hexadecimal string
                    StringBuilder builder = new StringBuilder();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        // The x2 format gives two lowercase digits per byte, for example 10
                        // becomes 0a and 255 becomes ff.
                        builder.Append(bytes[i].ToString("x2"));
                    }
                    return builder.ToString();
                }
            }

            /// <summary>
            /// Combines the system ID and the user ID using a dash separator.
            /// </summary>
            /// <returns>A formatted device ID string.</returns>
            private string FormatDeviceIdString(string systemId, string userId)
            {
                // The result is the system ID, a dash, then the 64 hex characters of the user
                // hash.
                return systemId + "-" + userId;
            }
        }
    }
}
