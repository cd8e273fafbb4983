using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Packages
{
    /// <inheritdoc cref="IAppInstallerDownloader" />
    public class AppInstallerDownloader : IAppInstallerDownloader
    {
        private readonly string userAgent;

        /// <summary>
        /// Initializes a new instance of the <see cref="AppInstallerDownloader" /> class.
        /// </summary>
        /// <param Name="userAgent">The user agent to be set on the available Http Client</param>
        public AppInstallerDownloader(string userAgent)
        {
            this.userAgent = userAgent;
        }

        /// <inheritdoc cref="DownloadAsync" />
        public async Task<AppInstaller> DownloadAsync(Uri appInstallerUri, CancellationToken cancellationToken)
        {
            // A client is created and disposed on every call, so the user agent and the 10-second
            // timeout apply to this request only.
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            using var stream = await httpClient.GetStreamAsync(appInstallerUri, cancellationToken).ConfigureAwait(false);
            using var memoryStream = new System.IO.MemoryStream();
            // Buffering the whole response gives the parser a seekable stream.
            await stream.CopyToAsync(memoryStream).ConfigureAwait(false);
            // Rewind after the copy; otherwise XDocument.Load would start at the end and find no
            // content.
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);

            var appInstallerParser = new AppInstallerParser();
            return appInstallerParser.Parse(memoryStream);
        }
    }
}
