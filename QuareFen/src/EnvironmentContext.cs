/*
 * Maps the API URL found in test configuration to an environment type. It defaults to production
 * when the setting is absent or when its value is not one of the three known base URLs.
 */
using QuareFen.Configuration;
using QuareFen.Constants;
using System;
using System.Collections.Generic;

namespace QuareFen
{
    public class EnvironmentContext : IEnvironmentContext
    {
        private readonly ITestConfiguration testConfiguration;

        private const string MsConnectExperimentalDomain = "https://exp.connect.example/api";
        private const string MsConnectTestDomain = "https://test.connect.example/api";
        private const string MsConnectProdDomain = "https://connect.example/api";

        /// <summary>
        /// Lookup is an exact, case-sensitive string match, so a trailing slash or different casing
        /// falls back to Production.
        /// </summary>
        private Dictionary<string, EnvironmentType> msConnectEnvironmentTypeMap = new Dictionary<string, EnvironmentType>()
        {
            {MsConnectExperimentalDomain, EnvironmentType.Experimental},
            {MsConnectTestDomain, EnvironmentType.Test},
            {MsConnectProdDomain, EnvironmentType.Production}
        };

        public EnvironmentContext(ITestConfiguration testConfiguration)
        {
            this.testConfiguration = testConfiguration;
        }

        public EnvironmentType GetEnvironment()
        {
            var environment = EnvironmentType.Production;

            // A missing key leaves the Production default in place.
            if (testConfiguration.TryReadValue("MSConnectApiUrl", out string msConnectApiUrl))
            {
                if (msConnectEnvironmentTypeMap.TryGetValue(msConnectApiUrl, out EnvironmentType result))
                {
                    environment = result;
                }
            }

            return environment;
        }

        /// <summary>
        /// Fixed value; no configuration is consulted for the build type.
        /// </summary>
        public BuildType BuildType => BuildType.Production;
    }
}
