/*
 * Turns the payload's JSON text into InstallConfigurationData with the source-generated serializer
 * context. TryParse reports any failure as false instead of throwing.
 */
using System.Text.Json;

namespace QuareFen.Installer.Common
{
    using QuareFen.AppCenter.Bootstrapper;
    using QuareFen.Data;

    public class ExePayloadParser
    {
        public bool TryParse(string jsonString, out InstallConfigurationData payload)
        {
            payload = null;
            // Malformed JSON and every other exception are swallowed, leaving payload null.
            try
            {
                payload = Deserialize(jsonString);

                return true;
            }
            catch
            {
            }

            return false;
        }

        private InstallConfigurationData Deserialize(string payload)
        {
            return JsonSerializer.Deserialize(payload, JsonSourceGenerationContext.Default.InstallConfigurationData);
        }
    }
}
