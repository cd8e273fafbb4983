using System;
using System.IO;

namespace QuareFen.Constants
{
    public class FilePathConstants
    {
        /// <summary>
        /// Resolved once, at type initialization, from the current user's profile, for example
        /// &lt;profile&gt;\.quarefen\install-configuration-data.json.
        /// </summary>
        public static readonly string InstallConfigurationDataFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            DirectoryConstants.QuareFenUserDirectoryName, FileNameConstants.InstallConfigurationDataFileName);
    }
}
