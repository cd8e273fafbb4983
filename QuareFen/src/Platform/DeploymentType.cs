/*
 * Ways the application can be deployed: desktop, store or sideloaded.
 */
namespace QuareFen.Platform
{
    public enum DeploymentType
    {
        Desktop,
        MicrosoftStore,
        SideLoading
    }
}
