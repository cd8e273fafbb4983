/*
 * The two ways setup can be launched: default or silent.
 */
namespace QuareFen.Bootstrapper
{
    public enum SetupLaunchType
    {
        Default = 0,
        Silent = 1
    }
}
