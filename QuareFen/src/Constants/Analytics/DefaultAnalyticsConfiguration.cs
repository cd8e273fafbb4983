/*
 * Immutable record pairing a product name with one GA4Configuration per EnvironmentType, held in a
 * read-only dictionary.
 */
using System.Collections.Generic;

namespace QuareFen.Constants.Analytics
{
	public record DefaultAnalyticsConfiguration( string ProductName, IReadOnlyDictionary<EnvironmentType, GA4Configuration> Configuration );
}
