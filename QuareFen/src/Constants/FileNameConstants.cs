/*
 * File names; the install-configuration name is joined under the per-user folder by
 * FilePathConstants.
 */
namespace QuareFen.Constants
{
    public class FileNameConstants
    {
        public const string InstallConfigurationDataFileName = "install-configuration-data.json";
        public const string GcmDbFileName = "gcm.db";
    }
}
