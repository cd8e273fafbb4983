/*
 * URI protocol scheme names used to reach each app, its notifier and its service host. For several
 * apps a legacy scheme sits beside the current mobi-prefixed one, so both names of one app are
 * kept side by side.
 */
namespace QuareFen.Constants
{
    public class ProtocolsConstants
    {
        /// <summary>
        /// PDF has two legacy schemes, a cloud one and a package-style one, beside the current
        /// mobipdf scheme.
        /// </summary>
        public const string PdfExtraCloudProtocolNameLegacy = "pdfextraprotocol";
        public const string PdfExtraProtocolNameLegacy = "com.quarefen.pdfextrauwp";
        public const string MobiPdfProtocolName = "mobipdf-protocol";

        /// <summary>
        /// The launcher scheme has no mobi-prefixed counterpart in this class, and neither does the
        /// PDF scheme further down.
        /// </summary>
        public const string ApplicationLauncherProtocolName = "officesuiteprotocol";

        public const string DocumentsProtocolNameLegacy = "officesuitedocumentsprotocol";
        public const string MobiDocsProtocolName = "mobidocs-protocol";

        public const string PdfProtocolName = "officesuitepdfprotocol";

        public const string SlidesProtocolNameLegacy = "officesuiteslidesrotocol";
        public const string MobiSlidesProtocolName = "mobislides-protocol";

        public const string SheetsProtocolNameLegacy = "officesuitesheetsrotocol";
        public const string MobiSheetsProtocolName = "mobisheets-protocol";

        /// <summary>
        /// The legacy mail scheme has no current counterpart here, and the drive scheme has no
        /// legacy one.
        /// </summary>
        public const string MailProtocolNameLegacy = "officesuitemailprotocol";
        public const string MobiDriveProtocol = "mobidrive-protocol";
        public const string MobiAppCenterProtocolName = "quarefen-appcenter-protocol";

        public const string OfficeSuiteNotifierProtocol = "mobioffice-notifier-protocol";
        public const string PdfExtraNotifierProtocol = "mobipdf-notifier-protocol";

        /// <summary>
        /// There is one service host scheme per product: MobiOffice, MobiDrive, MobiPDF and
        /// AppCenter.
        /// </summary>
        public const string MobiOfficeServiceHostProtocol = "mobioffice-servicehost-protocol";
        public const string MobiDriveServiceHostProtocol = "mobidrive-servicehost-protocol";
        public const string MobiPDFServiceHostProtocol = "mobipdf-servicehost-protocol";
        public const string AppCenterServiceHostProtocol = "appcenter-servicehost-protocol";
    }
}
