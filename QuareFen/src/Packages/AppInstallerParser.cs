using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace QuareFen.Packages
{
    /// <summary>
    /// Provides functionality to parse and extract information from an AppInstaller XML file.
    /// </summary>
    internal class AppInstallerParser
    {
        /// <summary>
        /// Elements are matched by local name only, so the manifest's XML namespace does not
        /// matter. Absent sections yield null or an empty array, but every package read must carry
        /// a Uri attribute.
        /// </summary>
        public AppInstaller Parse(Stream stream)
        {
            // Load the XML document from the stream
            var xDocument = XDocument.Load(stream);

            // Parse the attributes and elements of the AppInstaller XML
            var appInstallerVersion = ReadVersion(xDocument.Root);
            // A missing Uri attribute becomes an empty string, and new Uri("") below throws
            // UriFormatException, so the manifest must state its own Uri.
            var appInstallerUri = ReadElementAttributeOrEmptyString(xDocument.Root, "Uri");
            // Main package and main bundle are read independently; either, both or neither may be
            // null.
            var mainPackage = ReadMainPackage(xDocument.Root);
            var mainBundle = ReadMainBundle(xDocument.Root);
            var optionalPackages = ReadOptionalPackages(xDocument.Root);
            var dependencyPackages = ReadDependencyPackages(xDocument.Root);

            // Throws if any Uri is empty or relative, since the Uri constructor requires an
            // absolute address.
            return new AppInstaller(
                new Uri(appInstallerUri),
                appInstallerVersion,
                mainPackage,
                mainBundle,
                optionalPackages,
                dependencyPackages);
        }

        /// <summary>
        /// Parses the "OptionalPackages" element within the provided <see cref="XElement"/> to create an array of
        /// <see cref="OptionalPackage"/> objects, each representing an optional package with its metadata such as name,
        /// publisher, URI and version.
        /// </summary>
        /// <param Name="root">The root XML element containing the "OptionalPackages" sub-element and its metadata.</param>
        /// <returns>
        /// An array of <see cref="OptionalPackage"/> objects derived from the "Package" sub-elements of the "OptionalPackages" element.
        /// </returns>
        private IEnumerable<OptionalPackage> ReadOptionalPackages(XElement root)
        {
            // Only the first OptionalPackages element is read; any later ones are ignored.
            var optionalPackagesElement = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "OptionalPackages");
            if (optionalPackagesElement is null)
            {
                // A missing section gives an empty sequence rather than null, so callers can
                // enumerate without a check.
                return Enumerable.Empty<OptionalPackage>();
            }

            // ToArray runs every package read now, so a bad Uri or Version throws during Parse
            // rather than later. Children not named Package are skipped.
            return optionalPackagesElement.Elements()
                .Where(e => e.Name.LocalName == "Package")
                .Select(ReadOptionalPackage)
                .ToArray();
        }

        /// <summary>
        /// Uri is required. Name and Publisher fall back to empty strings, and a missing Version
        /// gives 0.0.
        /// </summary>
        private OptionalPackage ReadOptionalPackage(XElement element)
        {
            var uri = ReadElementAttributeOrEmptyString(element, "Uri");
            var name = ReadElementAttributeOrEmptyString(element, "Name");
            var publisher = ReadElementAttributeOrEmptyString(element, "Publisher");
            var version = ReadVersion(element);
            return new OptionalPackage(name, publisher, new Uri(uri), version);
        }

        /// <summary>
        /// Reads the main package information from the given XML root element.
        /// </summary>
        /// <param Name="xelement">The XML root element containing package information.</param>
        /// <returns>A MainPackage object if the information is valid; otherwise, null.</returns>
        private MainPackage? ReadMainPackage(XElement? xelement)
        {
            // Only the first MainPackage element counts. If it is present, its Uri must be valid
            // or the constructor throws.
            var mainPackageElement = xelement?.Elements().FirstOrDefault(e => e.Name.LocalName == "MainPackage");
            MainPackage? result = null;
            if (mainPackageElement is not null)
            {
                var mainPackageUri = ReadElementAttributeOrEmptyString(mainPackageElement, "Uri");
                var mainPackageName = ReadElementAttributeOrEmptyString(mainPackageElement, "Name");
                var mainPackagePublisher = ReadElementAttributeOrEmptyString(mainPackageElement, "Publisher");
                var mainPackageVersion = ReadVersion(mainPackageElement);
                result = new MainPackage(mainPackageName, mainPackagePublisher, new Uri(mainPackageUri), mainPackageVersion);
            }

            return result;
        }

        /// <summary>
        /// Reads the main bundle information from the given XML root element.
        /// </summary>
        /// <param Name="xelement">The XML root element containing package information.</param>
        /// <returns>A MainBundle object if the information is valid; otherwise, null.</returns>
        private MainBundle? ReadMainBundle(XElement? xelement)
        {
            // Same rules as the main package; the first MainBundle element is used.
            var mainBundleElement = xelement?.Elements().FirstOrDefault(e => e.Name.LocalName == "MainBundle");
            MainBundle? result = null;
            if (mainBundleElement is not null)
            {
                var mainBundleUri = ReadElementAttributeOrEmptyString(mainBundleElement, "Uri");
                var mainBundleName = ReadElementAttributeOrEmptyString(mainBundleElement, "Name");
                var mainBundlePublisher = ReadElementAttributeOrEmptyString(mainBundleElement, "Publisher");
                var mainBundleVersion = ReadVersion(mainBundleElement);
                result = new MainBundle(mainBundleName, mainBundlePublisher, new Uri(mainBundleUri), mainBundleVersion);
            }

            return result;
        }

        /// <summary>
        /// Parses the "Dependencies" element within the provided <see cref="XElement"/> to create an array of
        /// <see cref="DependencyPackage"/> objects, each representing a dependency package with its metadata such as name,
        /// publisher, processor architecture, URI and version.
        /// </summary>
        /// <param Name="root">The root XML element containing the "Dependencies" sub-element and its metadata.</param>
        /// <returns>
        /// An array of <see cref="DependencyPackage"/> objects derived from the "Package" sub-elements of the "Dependencies" element.
        /// </returns>
        private IEnumerable<DependencyPackage> ReadDependencyPackages(XElement root)
        {
            // Only the first Dependencies element is read; a missing one yields an empty sequence.
            var dependenciesElement = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Dependencies");
            if (dependenciesElement is null)
            {
                return Enumerable.Empty<DependencyPackage>();
            }

            // Parse each "Package" element to extract its attributes and elements
            return dependenciesElement.Elements()
                .Where(e => e.Name.LocalName == "Package")
                .Select(ReadDependencyPackage)
                .ToArray();
        }

        /// <summary>
        /// ProcessorArchitecture is taken as written, for example "x64", and becomes an empty
        /// string when absent; it is not checked against known values.
        /// </summary>
        private DependencyPackage ReadDependencyPackage(XElement element)
        {
            var uri = ReadElementAttributeOrEmptyString(element, "Uri");
            var name = ReadElementAttributeOrEmptyString(element, "Name");
            var publisher = ReadElementAttributeOrEmptyString(element, "Publisher");
            var processArchitecture = ReadElementAttributeOrEmptyString(element, "ProcessorArchitecture");
            var version = ReadVersion(element);
            return new DependencyPackage(name, publisher, processArchitecture, new Uri(uri), version);
        }

        /// <summary>
        /// Reads an attribute value from an XML element.
        /// </summary>
        /// <param Name="xelement">The XML element from which to read).</param>
        /// <param Name="attributeName">The name of the attribute whose value is to be read.</param>
        /// <returns>The value of the attribute, or an empty string if the attribute does not exist.</returns>
        private string ReadElementAttributeOrEmptyString(XElement xelement, string attributeName)
        {
            // The lookup uses an attribute name with no namespace, which matches the plain
            // unprefixed attributes read here.
            return (xelement.Attribute(attributeName))?.Value ?? string.Empty;
        }

        /// <summary>
        /// Reads the version attribute from an XML element.
        /// </summary>
        /// <param Name="element">The XML element from which to read the version attribute.</param>
        /// <returns>The version object parsed from the element's attribute or a default version object.</returns>
        private Version ReadVersion(XElement element)
        {
            var versionAttribute = element?.Attribute("Version")?.Value;
            return versionAttribute is not null ? Version.Parse(versionAttribute) : new Version();
        }
    }
}
