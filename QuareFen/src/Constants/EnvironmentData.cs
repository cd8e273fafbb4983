/*
 * Maps each environment to its update base URL from HostUrls; indexing with an EnvironmentType
 * that has no entry here throws KeyNotFoundException.
 */
using System.Collections.Generic;

namespace QuareFen.Constants
{
    public static class EnvironmentData
    {
        public static readonly IReadOnlyDictionary<EnvironmentType, string> EnvironmentUrlMap = new Dictionary<EnvironmentType, string>()
        {
            [EnvironmentType.Production] = HostUrls.ProductionUrl,
            [EnvironmentType.Test] = HostUrls.TestUrl,
            [EnvironmentType.Experimental] = HostUrls.ExperimentalUrl,
        };
    }
}
