/*
 * Display names of MobiOffice modules, which WindowsRegistryConstants also uses as the key names
 * of the module registry pairs.
 */
namespace QuareFen.Constants
{
    public class ModuleNames
    {
        // Office Modules
        public const string MobiDocs = "MobiDocs";
        public const string MobiSheets = "MobiSheets";
        public const string MobiSlides = "MobiSlides";
        public const string MobiPdfViewer = "MobiOffice PDF";
    }
}
