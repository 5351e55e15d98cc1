/*
 * Measures latency through the engine's authenticated local proxy: a first request opens and
 * warms the connection, and the time of a second request on it is the result. Any failure, or a
 * reply that is not a success, gives -1.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tortetix.Windows.Core
{
    internal static class WarmHttpsMetric
    {
        public static async Task<int> MeasureAsync(int proxyPort, string secret, string endpoint, CancellationToken token)
        {
            WebProxy proxy = new WebProxy("http://127.0.0.1:" + proxyPort) { Credentials = new NetworkCredential("tortetix", secret), BypassProxyOnLocal = false };
            try
            {
                using (HttpClientHandler handler = new HttpClientHandler { Proxy = proxy, UseProxy = true, AllowAutoRedirect = false })
                using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) })
                {
                    using (HttpResponseMessage warm = await client.GetAsync(endpoint, token).ConfigureAwait(false))
                        if (!warm.IsSuccessStatusCode) return -1;
                    Stopwatch clock = Stopwatch.StartNew();
                    using (HttpResponseMessage response = await client.GetAsync(endpoint, token).ConfigureAwait(false))
                        return response.IsSuccessStatusCode ? (int)Math.Min(int.MaxValue, clock.ElapsedMilliseconds) : -1;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is WebException || ex is System.IO.IOException)
            {
                return -1;
            }
        }
    }
}
