/*
 * Two positional records group product lists with optional modules, and product names with
 * registry paths.
 */
using System.Collections.Generic;

namespace QuareFen.Constants;

public record DefaultProductModulesPair(IEnumerable<string> Products, IEnumerable<string> OptionalModules);
public record ProductRegistryPair(string ProductName, string RegistryPath);
