/*
 * Default product and module id pairs for each install mode, built from lowercase ids. Office
 * modes pair the mobioffice product with one module or with all modules, and the standalone
 * products pass an empty module list. The bootstrapper and normal suite pairs hold equal values,
 * so changing one does not change the other.
 */
using System;

namespace QuareFen.Constants
{
    public static class InstallConfigurationDataConstants
    {
        // Product Ids
        public const string MobiOffice = "mobioffice";
        public const string Documents = "documents";
        public const string Sheets = "sheets";
        public const string Slides = "slides";
        /// <summary>
        /// The modules are joined into one comma-separated string, "documents,sheets,slides", so
        /// the suite pairs carry a single module entry rather than three.
        /// </summary>
        private const string AllModules = $"{Documents},{Sheets},{Slides}";
        public const string MobiPdf = "mobipdf";
        public const string MobiDrive = "mobidrive";
        public const string MobiMail = "mobimail";

        // Bootstrapper
        public static readonly DefaultProductModulesPair AppCenterBootstrapperDefaultProductModulesPair
            = new DefaultProductModulesPair(new[] { MobiOffice }, new[] { AllModules });

        // Normal (Suite) Mode
        public static readonly DefaultProductModulesPair AppCenterDefaultProductModulesPair
            = new DefaultProductModulesPair(new[] { MobiOffice }, new[] { AllModules });

        // Mobile Light Modes
        public static readonly DefaultProductModulesPair MobiDocsDefaultProductModulesPair
            = new DefaultProductModulesPair(new[] { MobiOffice }, new[] { Documents });

        /// <summary>
        /// Each light mode picks one MobiOffice module; for example, this pair is product
        /// mobioffice with module sheets.
        /// </summary>
        public static readonly DefaultProductModulesPair MobiSheetsDefaultProductModulesPair
            = new DefaultProductModulesPair(new[] { MobiOffice }, new[] { Sheets });

        public static readonly DefaultProductModulesPair MobiSlidesDefaultProductModulesPair
            = new DefaultProductModulesPair(new[] { MobiOffice }, new[] { Slides });

        /// <summary>
        /// The PDF, drive and mail pairs name their own product instead of mobioffice, and they
        /// have no modules.
        /// </summary>
        public static readonly DefaultProductModulesPair MobiPdfDefaultProductModulesPair
            = new DefaultProductModulesPair(new[] { MobiPdf }, Array.Empty<string>());

        public static readonly DefaultProductModulesPair MobiDriveDefaultProductModulesPair
            = new DefaultProductModulesPair(new[] { MobiDrive }, Array.Empty<string>());

        // Outlook Mode
        public static readonly DefaultProductModulesPair MobiMailDefaultProductModulesPair
            = new DefaultProductModulesPair(new[] { MobiMail }, Array.Empty<string>());
    }
}
