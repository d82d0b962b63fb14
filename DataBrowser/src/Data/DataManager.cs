using DataBrowser.Config;
using DataBrowser.Flow;
using DataBrowser.Thread;
using Microsoft.Web.WebView2.Core;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DataBrowser.Data
{
    /// <summary>
    /// Joins the parts: server requests, the loaded configuration, the windows, and the webview
    /// events that go to running tasks and to the web cache.
    /// </summary>
    public class DataManager
    {
        public static DataManager Instance { get; } = new DataManager();

        /// <summary>
        /// One handler for every server request; clients made on it must not dispose it.
        /// </summary>
        public static HttpMessageHandler HttpHandler { get; } = new SocketsHttpHandler()
        {
            Proxy = HttpManager.Proxy,
            UseProxy = HttpManager.Proxy != null,
        };

        private readonly ConcurrentDictionary<ThreadCoreWebView2, CrawlTask> m_Listeners = new ConcurrentDictionary<ThreadCoreWebView2, CrawlTask>();

        private DataManager()
        {
        }

        public static async Task<T?> PostJson<T>(string url, object body)
        {
            using (var client = new HttpClient(HttpHandler, false))
            using (var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"))
            using (var response = await client.PostAsync(url, content))
            {
                response.EnsureSuccessStatusCode();
                return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Hands the loaded configuration on: the cache filters of every Config.
        /// </summary>
        public void InitConfig()
        {
            foreach (var filter in AppConfig.Instance.Configs.SelectMany(t => t.CacheFilters))
            {
                CacheManager.Instance.AddFilter(new Regex(filter));
            }
        }

        public MainWindow? FindWindowByName(string name)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
                System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(t => t.WindowName == name));
        }

        /// <summary>
        /// Makes the task the listener of the webview's events until StopListen.
        /// </summary>
        public void Listen(ThreadCoreWebView2 webView, CrawlTask task)
        {
            if (webView == null)
            {
                return;
            }
            m_Listeners[webView] = task;
        }

        public void StopListen(ThreadCoreWebView2 webView, CrawlTask task)
        {
            if (webView == null)
            {
                return;
            }
            m_Listeners.TryRemove(new KeyValuePair<ThreadCoreWebView2, CrawlTask>(webView, task));
        }

        /// <summary>
        /// Wires a webview's events: page loads and responses go to its listening task, cached
        /// responses answer requests, and received responses are cached. In share mode the cookies
        /// a response sets go to the shared store and a change is uploaded.
        /// </summary>
        public void Attach(ThreadWebView2 webView)
        {
            var core = webView.CoreWebView2;
            core.Run(t =>
            {
                // A filter of its own: Navigate removes its "*" filter when it ends.
                t.AddWebResourceRequestedFilter("http*", CoreWebView2WebResourceContext.All);
                t.DOMContentLoaded += async (s, e) =>
                {
                    if (m_Listeners.TryGetValue(core, out var task))
                    {
                        await task.Loaded(e);
                    }
                };
                t.WebResourceRequested += (s, e) =>
                {
                    var url = e.Request.Uri;
                    if (e.Request.Method == "GET" && CacheManager.Instance.HaveLocalCache(url))
                    {
                        var response = CacheManager.Instance.LoadCache(url);
                        if (response != null)
                        {
                            e.Response = response.ToCoreResponse(core);
                        }
                    }
                };
                t.WebResourceResponseReceived += async (s, e) => await ResponseReceived(webView, core, e);
            });
        }

        private async Task ResponseReceived(ThreadWebView2 webView, ThreadCoreWebView2 core, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                var url = e.Request.Uri;
                if (ClientConfig.Instance.CommonConfig.SupportShareIp)
                {
                    var userName = CookieManager.Instance.GetWebViewUserName(webView);
                    var oldCookies = HttpManager.GetCookieContainer(userName).GetAllCookies();
                    foreach (var header in e.Response.Headers.Where(h => h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)))
                    {
                        await CookieManager.Instance.SetCookie(userName, new Uri(url), header.Value);
                    }
                    await CookieManager.Instance.CompareCookies(oldCookies, userName, ClientConfig.Instance.ClientId, true);
                }

                m_Listeners.TryGetValue(core, out var task);
                var needResponse = task?.NeedResponse(url) == true;
                var needCache = e.Request.Method == "GET" && CacheManager.Instance.NeedRecord(url);
                if (!needResponse && !needCache)
                {
                    return;
                }
                var request = new WebRequest()
                {
                    Uri = url,
                    Method = e.Request.Method,
                    Headers = e.Request.Headers.ToList(),
                    Content = await ReadAll(e.Request.Content),
                };
                Stream? content = null;
                try
                {
                    content = await e.Response.GetContentAsync();
                }
                catch (Exception)
                {
                    // A reply without a body, such as a redirect, has no content to read.
                }
                var response = new WebResponse()
                {
                    StatusCode = e.Response.StatusCode,
                    ReasonPhrase = e.Response.ReasonPhrase,
                    Headers = e.Response.Headers.ToList(),
                    Content = await ReadAll(content),
                };
                if (needCache)
                {
                    CacheManager.Instance.SaveCache(request, response);
                }
                if (needResponse)
                {
                    await task!.Response(core, request, response);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"WebResourceResponseReceived exception: {ex}");
            }
        }

        private static async Task<byte[]?> ReadAll(Stream? stream)
        {
            if (stream == null)
            {
                return null;
            }
            using (var memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// For a Debug definition, writes the script with its url and title above it into a file of
        /// its own under Scripts beside the program.
        /// </summary>
        public void SaveScripts(CrawlTask task, string url, string title, string script)
        {
            if (!task.Definition.Debug)
            {
                return;
            }
            var folder = Path.Combine(Path.GetDirectoryName(Wellalia.Utility.Path.GetExePath()) ?? string.Empty, "Scripts");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, $"{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.js");
            File.WriteAllText(file, $"// {url}\r\n// {title}\r\n{script}");
        }
    }
}
