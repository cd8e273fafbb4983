/*
 * Per-user folder name that FilePathConstants places under the profile directory.
 */
namespace QuareFen.Constants
{
    public class DirectoryConstants
    {
        public const string QuareFenUserDirectoryName = ".quarefen";
    }
}
