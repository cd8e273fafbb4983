/*
 * Holds the install configuration chosen at startup and a tracking id, which is a GUID string
 * created once per process and shared by every reader.
 */
using QuareFen.Data;
using System;

namespace QuareFen.AppCenter.Bootstrapper
{
    public class Configuration
    {
        public InstallConfigurationData InstallerConfiguration { get; set; }

        public static string TrackingId { get; } = Guid.NewGuid().ToString();

        public Configuration()
        {
            
        }
    }
}
