/*
 * Update base URLs, one per environment, looked up through EnvironmentData; test and experimental
 * point at separate storage buckets.
 */
namespace QuareFen.Constants
{
    public class HostUrls
    {
        public const string ProductionUrl = "https://cfg.updates.example/update";
        public const string TestUrl = "https://storage.googleapis.com/example-apps-bucket-test/update";
        public const string ExperimentalUrl = "https://storage.googleapis.com/example-apps-bucket-exp/update";
    }
}
