/*
 * Builds HttpClient instances whose handler decompresses gzip, deflate and Brotli responses
 * automatically. Each Create call gets a new handler and the caller's timeout.
 */
using System.Net;
using System.Net.Http;

namespace AiTrader.Services;

internal static class ServerApiHttpClient
{
    public static HttpClient Create(TimeSpan timeout)
    {
        return new HttpClient(CreateHandler())
        {
            Timeout = timeout,
        };
    }

    public static HttpClientHandler CreateHandler()
    {
        return new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
        };
    }
}
