/*
 * Registry key names and paths for each deployment type, product and module, bundled into
 * ProductRegistryPair values that pair a key name with its full subkey path. The paths are literal
 * strings, so editing a key-name constant does not move the matching path.
 */
namespace QuareFen.Constants
{
    public class WindowsRegistryConstants
    {
        public static string Software = nameof(Software);

        // Registry Keys
        public const string QuareFenRegistryKeyNameUnpackaged = "QuareFen";
        /// <summary>
        /// Top-level key names, one per deployment type; the side-loaded name's lowercase "f"
        /// matches the product path strings below.
        /// </summary>
        public const string QuareFenRegistryKeyNameMicrosoftStore = "QuareFenMicrosoftStore";
        public const string QuareFenRegistryKeyNameSideLoaded = "QuarefenSideLoading";
        public const string UpdateChannelKeyName = "UpdateChannel";
        /// <summary>
        /// The bootstrapper path sits under the QuareFen key, not under the side-loading key used
        /// by the product paths.
        /// </summary>
        public const string AppCenterBootstrapperRegistryPath = @"Software\QuareFen\Bootstrapper";

        private const string AppCenterRegistryKeyName = "AppCenter";
        /// <summary>
        /// nameof yields the member name, which here equals the value; MobiPdf instead reads the
        /// value "MobiPDF", the same as its path segment.
        /// </summary>
        private const string MobiOfficeRegistryKeyName = nameof(ProductNames.MobiOffice);
        private const string MobiPdfRegistryKeyName = ProductNames.MobiPdf;
        private const string MobiDriveRegistryKeyName = nameof(ProductNames.MobiDrive);
        private const string MobiMailRegistryKeyName = nameof(ProductNames.MobiMail);

        /// <summary>
        /// Product paths are rooted at the side-loading key, which matches
        /// QuareFenRegistryKeyNameSideLoaded.
        /// </summary>
        private const string AppCenterRegistryPath = @"Software\QuarefenSideLoading\AppCenter";
        /// <summary>
        /// Base of the four module paths below, so editing it moves all of them.
        /// </summary>
        private const string MobiOfficeRegistryPath = @"Software\QuarefenSideLoading\MobiOffice";
        /// <summary>
        /// Module paths nest under the MobiOffice path, for example
        /// Software\QuarefenSideLoading\MobiOffice\MobiDocs.
        /// </summary>
        private const string MobiDocsRegistryPath = @$"{MobiOfficeRegistryPath}\MobiDocs";
        private const string MobiSheetsRegistryPath = @$"{MobiOfficeRegistryPath}\MobiSheets";
        private const string MobiSlidesRegistryPath = @$"{MobiOfficeRegistryPath}\MobiSlides";
        /// <summary>
        /// The final segment contains a space, matching ModuleNames.MobiPdfViewer.
        /// </summary>
        private const string MobiPdfViewerRegistryPath = @$"{MobiOfficeRegistryPath}\MobiOffice PDF";
        /// <summary>
        /// These standalone product paths are public; the other paths are reached only through
        /// their pairs.
        /// </summary>
        public const string MobiPdfRegistryPath = @"Software\QuarefenSideLoading\MobiPDF";
        public const string MobiDriveRegistryPath = @"Software\QuarefenSideLoading\MobiDrive";
        public const string MobiMailRegistryPath = @"Software\QuarefenSideLoading\MobiMail";

        public const string InstallationDataRegistryKey = "InstallationData";

        // Registry Pairs
        public static readonly ProductRegistryPair AppCenterPair = new(AppCenterRegistryKeyName, AppCenterRegistryPath);
        /// <summary>
        /// In every pair the key name equals the path's last segment; for example, MobiDocs pairs
        /// with Software\QuarefenSideLoading\MobiOffice\MobiDocs.
        /// </summary>
        public static readonly ProductRegistryPair MobiOfficePair = new(MobiOfficeRegistryKeyName, MobiOfficeRegistryPath);
        public static readonly ProductRegistryPair MobiDocsPair = new(ModuleNames.MobiDocs, MobiDocsRegistryPath);
        public static readonly ProductRegistryPair MobiSheetsPair = new(ModuleNames.MobiSheets, MobiSheetsRegistryPath);
        public static readonly ProductRegistryPair MobiSlidesPair = new(ModuleNames.MobiSlides, MobiSlidesRegistryPath);
        public static readonly ProductRegistryPair MobiPdfViewerPair = new(ModuleNames.MobiPdfViewer, MobiPdfViewerRegistryPath);
        public static readonly ProductRegistryPair MobiPdfPair = new(MobiPdfRegistryKeyName, MobiPdfRegistryPath);
        public static readonly ProductRegistryPair MobiDrivePair = new(MobiDriveRegistryKeyName, MobiDriveRegistryPath);
        public static readonly ProductRegistryPair MobiMailPair = new(MobiMailRegistryKeyName, MobiMailRegistryPath);
    }
}
