/*
 * Writes a JSON string to a file path, creating the parent directory when it is missing, and
 * reports success as a bool instead of throwing.
 */
using QuareFen.Data;
using QuareFen.Logging;
using Sentry;
using System;
using System.IO;
using System.Text.Json;

namespace QuareFen.AppCenter.Bootstrapper
{
    internal class TempJsonFileWriter
    {
        public bool TryWrite(string tempFilePath, string json)
        {
            // A null or empty string is replaced by a serialized default InstallConfigurationData,
            // using the source-generated context. If that serialization fails, nothing is written.
            if (String.IsNullOrEmpty(json))
            {
                try
                {
                    json = JsonSerializer.Serialize(new InstallConfigurationData(), JsonSourceGenerationContext.Default.InstallConfigurationData);
                }
                catch (Exception ex)
                {
                    string errorMessage = $"Failed to serialize MsAppConfiguration: {ex.Message}";
                    Log.WriteError(nameof(TempJsonFileWriter), errorMessage);
                    SentrySdk.CaptureMessage(errorMessage, SentryLevel.Error);
                    return false;
                }
            }

            try
            {
                string? dir = Path.GetDirectoryName(tempFilePath);
                if (!Directory.Exists(dir))
                {
                    _ = Directory.CreateDirectory(dir);
                }

                // WriteAllText replaces any existing file. Failures in either stage are logged and
                // sent to Sentry at Error level, and the caller sees only false.
                File.WriteAllText(tempFilePath, json);
                return true;
            }
            catch (Exception ex)
            {
                string errorMessage = $"Failed to write the payload to a temporary file '{tempFilePath}': {ex.Message}";
                Log.WriteError(nameof(TempJsonFileWriter), errorMessage);
                SentrySdk.CaptureMessage(errorMessage, SentryLevel.Error);
                return false;
            }
        }
    }
}
