/*
 * Product display names; WindowsRegistryConstants reads the value of MobiPdf ("MobiPDF") but uses
 * nameof for the others.
 */
namespace QuareFen.Constants
{
    public class ProductNames
    {
        public const string MobiOffice = "MobiOffice";
        public const string MobiPdf = "MobiPDF";
        public const string MobiDrive = "MobiDrive";
        public const string AppCenter = "AppCenter";
        public const string MobiMail = "MobiMail";
    }
}
