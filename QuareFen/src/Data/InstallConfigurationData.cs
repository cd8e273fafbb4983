using System.Text.Json.Serialization;

namespace QuareFen.Data
{
    public class InstallConfigurationData
    {
        public string[] Products { get; set; }

        public string[] OptionalModules { get; set; }

        public string Permile { get; set; }

        public string AnalyticsId { get; set; }

        /// <summary>
        /// The nickname of the GA4 stream the events go to.
        /// </summary>
        public string GA4QuareFenPrimary { get; set; } = string.Empty;
    }

    [JsonSerializable(typeof(InstallConfigurationData))]
    internal partial class JsonSourceGenerationContext : JsonSerializerContext
    {
    }
}
