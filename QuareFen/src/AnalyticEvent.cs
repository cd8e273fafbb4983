/*
 * Positional record pairing an analytics action name with read-only parameter values.
 */
using System.Collections.Generic;

namespace QuareFen
{
    public record AnalyticEvent(string Action, IReadOnlyDictionary<string, object> Params);
}
