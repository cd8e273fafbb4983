/*
 * Immutable record holding one environment's GA4 settings; record value equality compares every
 * field, ApiSecret included.
 */
namespace QuareFen.Constants.Analytics
{
	public record GA4Configuration( string NickName, EnvironmentType EnvironmentType, bool Permanent, string GA4Property, string GA4Stream, string MeasurementId, string ApiSecret );
}
