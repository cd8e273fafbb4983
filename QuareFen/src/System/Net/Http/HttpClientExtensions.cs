/*
 * Adds a cancellable GET that throws on a non-success status and otherwise returns the response
 * body as a stream.
 */
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    public static class HttpClientExtensions
    {
        public async static Task<System.IO.Stream> GetStreamAsync(this HttpClient httpClient,
            Uri requestUri, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await httpClient.GetAsync(requestUri, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
            // Throws HttpRequestException for any status outside the 2xx range.
            response.EnsureSuccessStatusCode();
            var stream = await response.Content.ReadAsStreamAsync();
            return stream;
        }
    }
}
