/*
 * Works out, on first read only, whether the process runs unpackaged, as a sideloaded package or
 * from the store. A process without package identity is Desktop. With identity, the package
 * publisher ID decides: IDs in the store list mean store, and any other publisher counts as
 * sideloaded. Package identity is probed through the Win32 package-name call, which is skipped
 * entirely on Windows 7 and older.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Foundation.Metadata;
using static QuareFen.Platform.DeploymentType;

namespace QuareFen.Windows
{
    public class DeploymentContext : IDeploymentContext
    {
        private Lazy<QuareFen.Platform.DeploymentType> deploymentTypeLazy;

        /// <summary>
        /// Only publisher IDs in this list mark a store install; every other packaged publisher
        /// falls to SideLoading.
        /// </summary>
        private static readonly string[] QuareFenPublisherIds_MicrosoftStore = 
        {
            "8m57vzdwnbybp",    //Microsoft
        };

        private static readonly string[] QuareFenPublisherIds_SideLoading = 
        {
            "bvgb55c3tfatp",    //QuareFen_InternalTest_MSIX
            "87zyngj3ancnj",    //QuareFen_MSIX
        };

        public DeploymentContext()
        {
            // Lazy defers the probing until DeploymentType is first read and then reuses the same
            // result.
            deploymentTypeLazy = new Lazy<QuareFen.Platform.DeploymentType>(valueFactory: GetDeploymentType);
        }

        public QuareFen.Platform.DeploymentType DeploymentType => deploymentTypeLazy.Value;

        private QuareFen.Platform.DeploymentType GetDeploymentType()
        {
            var appDistributionMethod = QuareFen.Platform.DeploymentType.Desktop;

            if (HasPackageIdentity())
            {
                appDistributionMethod = GetPackageDeploymentType(appDistributionMethod);
            }

            return appDistributionMethod;
        }

        private static QuareFen.Platform.DeploymentType GetPackageDeploymentType(QuareFen.Platform.DeploymentType appDistributionMethod)
        {
            // When the package type is unavailable, the incoming Desktop value is returned
            // unchanged even though the process has identity.
            if (ApiInformation.IsTypePresent("Windows.ApplicationModel.Package"))
            {
                var publisherId = global::Windows.ApplicationModel.Package.Current.Id.PublisherId;
                appDistributionMethod = QuareFenPublisherIds_MicrosoftStore.Contains(publisherId)
                    ? MicrosoftStore
                    : SideLoading;
            }

            return appDistributionMethod;
        }

        private static bool HasPackageIdentity()
        {
            if (IsWindows7OrLower)
            {
                return false;
            }
            else
            {
                // The first call, with a length of zero, asks for the required buffer size. The
                // second call then fetches the name into a buffer of that size.
                int length = 0;
                StringBuilder sb = new StringBuilder(capacity: 0);
                int result = GetCurrentPackageFullName(ref length, sb);

                sb = new StringBuilder(length);
                result = GetCurrentPackageFullName(ref length, sb);

                // Returns false if the error is "Not part of a packaged app".
                return (result != APPMODEL_ERROR_NO_PACKAGE);
            }
        }

        private static bool IsWindows7OrLower
        {
            get
            {
                int versionMajor = Environment.OSVersion.Version.Major;
                int versionMinor = Environment.OSVersion.Version.Minor;
                // Major plus minor over ten: version 6.1 gives 6.1 and counts as old, while 6.2
                // gives 6.2 and 10.0 gives 10.0.
                double version = versionMajor + (double)versionMinor / 10;
                return version <= 6.1;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = false)]
        static extern Int32 GetCurrentPackageFullName(ref Int32 packageFullNameLength, StringBuilder packageFullName);

        /// <summary>
        /// GetCurrentPackageFullName error code that indicates the process is not a packaged process.
        /// </summary>
        const Int64 APPMODEL_ERROR_NO_PACKAGE = 15700L;
    }
}
