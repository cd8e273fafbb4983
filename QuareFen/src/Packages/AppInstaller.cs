/*
 * Models a parsed .appinstaller file as immutable records: its address and version, the main
 * package and bundle, and the optional and dependency packages.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Packages
{
    /// <summary>
    /// Downloads and parses an .appinstaller file.
    /// </summary>
    public interface IAppInstallerDownloader
    {
        Task<AppInstaller> DownloadAsync(Uri appInstallerUri, CancellationToken cancellationToken);
    }

    public record AppInstaller(
        Uri Uri,
        Version Version,
        MainPackage MainPackage,
        MainBundle MainBundle,
        IEnumerable<OptionalPackage> OptionalPackages,
        IEnumerable<DependencyPackage> DependencyPackages);

    /// <summary>
    /// MainPackage and MainBundle share a shape but are distinct types, so code can tell them
    /// apart.
    /// </summary>
    public record MainPackage(string Name, string Publisher, Uri Uri, Version Version);

    public record MainBundle(string Name, string Publisher, Uri Uri, Version Version);

    public record OptionalPackage(string Name, string Publisher, Uri Uri, Version Version);
}
