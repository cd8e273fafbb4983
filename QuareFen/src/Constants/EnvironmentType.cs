/*
 * The environments a run can target, and the build types.
 */
namespace QuareFen.Constants
{
    public enum EnvironmentType
    {
        Production,
        Test,
        Experimental
    }

    public enum BuildType
    {
        Production
    }
}
