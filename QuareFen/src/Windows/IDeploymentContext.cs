namespace QuareFen.Windows
{
    public interface IDeploymentContext
    {
        QuareFen.Platform.DeploymentType DeploymentType { get; }
    }
}
