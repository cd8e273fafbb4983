/*
 * Works out where to fetch a package's update description. The channel comes from the current
 * user's registry for known products, and the URI joins the environment's base address, that
 * channel and the package name. Every call reads the registry again, so a changed channel applies
 * to the next URI.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using QuareFen.Constants;

namespace QuareFen.Configuration
{
    public interface IUpdateChannelTypeProvider
    {
        string GetUpdateChannelType();
    }

    public interface IUpdateUriProvider
    {
        Uri GetUpdateUri(string packageName);
    }

    /// <summary>
    /// Reads the product's UpdateChannel value under its registry path for the current user.
    /// </summary>
    public class UpdateChannelTypeProvider : IUpdateChannelTypeProvider
    {
        public const string DefaultUpdateChannel = "release";

        private readonly string productName;

        public UpdateChannelTypeProvider(string productName)
        {
            this.productName = productName;
        }

        public string GetUpdateChannelType()
        {
            // Only these five products have a registry path; any other name gets the default
            // channel without the registry being touched.
            var pair = new[]
            {
                WindowsRegistryConstants.AppCenterPair, WindowsRegistryConstants.MobiOfficePair, WindowsRegistryConstants.MobiPdfPair,
                WindowsRegistryConstants.MobiDrivePair, WindowsRegistryConstants.MobiMailPair
            }.FirstOrDefault(p => p.ProductName == this.productName);

            if (pair == null)
            {
                return DefaultUpdateChannel;
            }

            // OpenSubKey gives null for a missing key. A missing key, a missing or non-string
            // value, or a blank value all fall back to "release".
            using var key = Registry.CurrentUser.OpenSubKey(pair.RegistryPath);
            var channel = key?.GetValue(WindowsRegistryConstants.UpdateChannelKeyName) as string;
            return string.IsNullOrWhiteSpace(channel) ? DefaultUpdateChannel : channel;
        }
    }

    /// <summary>
    /// The package's .appinstaller under the environment's update address and the channel, e.g.
    /// https://cfg.updates.example/update/release/name.appinstaller.
    /// </summary>
    public class UpdateUriProvider : IUpdateUriProvider
    {
        private readonly IEnvironmentContext environmentContext;
        private readonly IUpdateChannelTypeProvider updateChannelTypeProvider;

        public UpdateUriProvider(IEnvironmentContext environmentContext, IUpdateChannelTypeProvider updateChannelTypeProvider)
        {
            this.environmentContext = environmentContext;
            this.updateChannelTypeProvider = updateChannelTypeProvider;
        }

        public Uri GetUpdateUri(string packageName)
        {
            var baseUrl = EnvironmentData.EnvironmentUrlMap[this.environmentContext.GetEnvironment()];
            // E.g. with channel beta and package name app, the URI ends in /beta/app.appinstaller.
            return new Uri($"{baseUrl}/{this.updateChannelTypeProvider.GetUpdateChannelType()}/{packageName}.appinstaller");
        }
    }
}
