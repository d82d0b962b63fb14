using DataBrowser.Config;
using DataCommon;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;

namespace DataBrowser.Data
{
    /// <summary>
    /// Requests made for a user outside the webviews: one cookie store per user, shared with
    /// CookieManager, and the configured proxy.
    /// </summary>
    public static class HttpManager
    {
        private static readonly ConcurrentDictionary<string, CookieContainer> m_CookieContainers = new ConcurrentDictionary<string, CookieContainer>();

        /// <summary>
        /// An empty user name is the default store's, as in EnvManager.GetEnv.
        /// </summary>
        public static CookieContainer GetCookieContainer(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                userName = EnvManager.DefaultStoreName;
            }
            return m_CookieContainers.GetOrAdd(userName, _ => new CookieContainer(65536, 65536, 65536));
        }

        /// <summary>
        /// The proxy at ProxyAddress, or null when UseProxy is off or no address is set.
        /// </summary>
        public static IWebProxy? Proxy
        {
            get
            {
                var config = ClientConfig.Instance.CommonConfig;
                if (!config.UseProxy || string.IsNullOrEmpty(config.ProxyAddress))
                {
                    return null;
                }
                return new WebProxy(config.ProxyAddress);
            }
        }

        /// <summary>
        /// Sends the request and returns the whole reply. With useCookieStore the request's user's
        /// cookies are sent and the cookies the reply sets are kept in that user's store.
        /// </summary>
        public static async Task<ClientResponse> GetResponse(ClientRequest request, bool useCookieStore)
        {
            var proxy = Proxy;
            var handler = new SocketsHttpHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                CookieContainer = GetCookieContainer(request.UserName),
                UseCookies = useCookieStore,
                UseProxy = proxy != null,
                Proxy = proxy,
            };
            using (var client = new HttpClient(handler))
            using (var message = new HttpRequestMessage(new HttpMethod(request.Method ?? "GET"), request.Url))
            {
                if (request.Content?.Length > 0)
                {
                    message.Content = new ByteArrayContent(request.Content);
                }
                foreach (var header in request.Headers ?? new Dictionary<string, List<string>>())
                {
                    // Content headers such as Content-Type belong to the body.
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using (var response = await client.SendAsync(message).ConfigureAwait(false))
                {
                    return new ClientResponse()
                    {
                        RequestId = request.RequestId,
                        StatusCode = (int)response.StatusCode,
                        ReasonPhrase = response.ReasonPhrase,
                        Headers = response.Headers.Concat(response.Content.Headers).ToDictionary(t => t.Key, t => t.Value.ToList()),
                        Content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false),
                    };
                }
            }
        }
    }
}
