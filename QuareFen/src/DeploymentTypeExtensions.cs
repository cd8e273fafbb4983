/*
 * Extension predicates and a name lookup over the platform deployment type, grouping store and
 * sideloaded installs together as packaged.
 */
namespace QuareFen
{
    public static class DeploymentTypeExtensions
    {
        public static bool IsMicrosoftStore(this QuareFen.Platform.DeploymentType deploymentType) 
            => deploymentType == QuareFen.Platform.DeploymentType.MicrosoftStore;

        public static bool IsSideLoading(this QuareFen.Platform.DeploymentType deploymentType) 
            => deploymentType == QuareFen.Platform.DeploymentType.SideLoading;

        public static bool IsDesktop(this QuareFen.Platform.DeploymentType deploymentType) 
            => deploymentType == QuareFen.Platform.DeploymentType.Desktop;

        /// <summary>
        /// True for both packaged kinds, store and sideloaded; false for Desktop and for any other
        /// value.
        /// </summary>
        public static bool IsPackage(this QuareFen.Platform.DeploymentType deploymentType)
            => deploymentType == QuareFen.Platform.DeploymentType.MicrosoftStore 
            || deploymentType == QuareFen.Platform.DeploymentType.SideLoading;

        /// <summary>
        /// Anything that is neither store nor sideloading yields the Desktop name, including a
        /// value outside the declared members, such as an undefined number cast to the enum.
        /// </summary>
        public static string GetDeploymentTypeName(this QuareFen.Platform.DeploymentType deploymentType)
            => deploymentType.IsMicrosoftStore()
            ? nameof(QuareFen.Platform.DeploymentType.MicrosoftStore)
            : deploymentType.IsSideLoading()
            ? nameof(QuareFen.Platform.DeploymentType.SideLoading)
            : nameof(QuareFen.Platform.DeploymentType.Desktop);
    }
}
