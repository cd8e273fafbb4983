using System;

namespace QuareFen.Packages
{
    /// <summary>
    /// Represents a dependency package required for the MobiOffice installer operation.
    /// Encapsulates information about a package including its name, publisher, and more.
    /// </summary>
    /// <remarks>
    /// This record is used to organize metadata about a package
    /// that is needed by the installer, such as its version
    /// or download location.
    /// </remarks>
    /// <param Name="Name">The name of the dependency package.</param>
    /// <param Name="Publisher">The publisher of the dependency package.</param>
    /// <param Name="ProcessorArchitecture">The process architecture target of the package, such as x86 or x64.</param>
    /// <param Name="Uri">The uri of the dependency package.</param>
    /// <param Name="Version">The version of the dependency package.</param>
    public record DependencyPackage(
        string Name,
        string Publisher,
        string ProcessorArchitecture,
        Uri Uri,
        Version Version);
}
