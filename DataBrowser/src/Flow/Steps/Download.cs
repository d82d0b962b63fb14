/*
 * Performs an HTTP request as a flow step and stores the outcome in task parameters. Execute
 * resolves the URL expression and then sends requests in a loop that follows 3xx redirects itself,
 * because the handler's automatic redirect is off; the task's CookieContainer is shared across
 * hops. The final response, whether it succeeded or not, goes through HandleResponse, which stores
 * the response headers and then calls the virtual SetOutput. Subclasses override SetOutput to
 * handle the body in other ways. Load reads every setting from child XML elements, with defaults
 * for method, parameter names, timeout and encodings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace DataBrowser.Flow.Steps
{
    public class CookieItem 
    {
        public string Url { get; set; }
        public string Cookie { get; set; }
    }
    
    /// <summary>
    /// 爬虫下载
    /// </summary>
    public class Download : Step
    {
        public string Url { get; set; }
        public string UserAgent { get; set; }
        public string UrlName { get; set; }
        public string HeaderName { get; set; }
        /// <summary>
        /// In milliseconds. It sets the connect timeout, the keep-alive ping delay and the overall
        /// HttpClient timeout. Load defaults it to 10000.
        /// </summary>
        public int TimeOut { get; set; }

        public string Method { get; set; }
        public string Referer { get; set; }
        public string RequestEncoding { get; set; }
        public string ResponseEncoding { get; set; }
        public string Data { get; set; }
        public bool DisableProxy { get; set; } = false;
        /// <summary>
        /// Extra request headers whose values are expressions resolved on each request. A
        /// Content-Type entry is not sent as a header; it sets the media type of the body instead.
        /// </summary>
        public ParameterCollection Headers { get; } = new ParameterCollection();
        public override async Task<ExecuteStep> Execute(CrawlTask task, CancellationToken cancel)
        {
            var exeResult = SuccessResult(task);
            string url = task.HandleExpression(Url);
            string method = Method;
            try
            {
                // At most 20 requests are made. If all 20 return redirects, the loop ends without
                // calling HandleResponse and the step still reports success.
                for(int i=0; i < 20; i++)
                {
                    // The current URL, including each redirect target, is written to the UrlName
                    // parameter before every attempt, so afterwards it holds the last URL
                    // requested.
                    task.SetParam(UrlName, url, true);
                    // A new handler and client are built on each pass. AllowAutoRedirect is off so
                    // that 3xx responses reach the code below. The proxy is used only when it is
                    // enabled globally and not disabled for this step.
                    var handler = new SocketsHttpHandler()
                    {
                        MaxConnectionsPerServer = 1000,
                        AllowAutoRedirect = false,
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                        CookieContainer = task.CookieContainer,
                        UseCookies = true,
                        ConnectTimeout = TimeSpan.FromMilliseconds(TimeOut),
                        KeepAlivePingDelay = TimeSpan.FromMilliseconds(TimeOut),
                        UseProxy = Config.ClientConfig.Instance.CommonConfig.UseProxy && !this.DisableProxy,
                        Proxy = DataBrowser.Data.HttpManager.Proxy,
                    };
                    Log.Debug($"[{task.Id}] Download Execute ({method}) Url:{url}");
                    using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(TimeOut) })
                    using (var requestMessage = new HttpRequestMessage(new HttpMethod(method), url))
                    {
                        var userAgent = task.HandleExpression(UserAgent);
                        if (!string.IsNullOrEmpty(userAgent))
                        {
                            requestMessage.Headers.UserAgent.ParseAdd(userAgent);
                        }
                        var referer = task.HandleExpression(Referer);
                        if (!string.IsNullOrEmpty(referer))
                        {
                            requestMessage.Headers.Add("Referer", referer);
                        }
                        // Media type of the body when no Content-Type header is configured.
                        string contentType = "text/plain";
                        foreach (var kv in Headers)
                        {
                            var v = task.HandleExpression(kv.Value);
                            // Content-Type belongs to the content headers, so it is kept for the
                            // body instead of being added to the request headers. This key match
                            // is case-sensitive.
                            if (kv.Key.Equals("Content-Type"))
                            {
                                contentType = v;
                                continue;
                            }
                            requestMessage.Headers.Add(kv.Key, v);
                        }

                        // Only these methods get a body. For GET and any other method, Data and
                        // the Content-Type setting are ignored.
                        switch (method.ToUpper())
                        {
                            case "POST":
                            case "PUT":
                            case "PATCH":
                            case "DELETE":
                                var data = task.HandleExpression(Data);
                                Log.Debug($"[{task.Id}] Download Execute RequestUrl:{url}, Data:{data}");
                                // Encoding.GetEncoding throws for an unknown RequestEncoding name,
                                // and the outer catch turns that into a failed step.
                                var content = new StringContent(data, Encoding.GetEncoding(RequestEncoding));
                                content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                                requestMessage.Content = content;
                                break;
                        }
                        using (var response = await client.SendAsync(requestMessage, cancel).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                // Any status from 300 to 399 is handled as a redirect.
                                if (response.StatusCode >= System.Net.HttpStatusCode.MultipleChoices && 
                                    response.StatusCode < System.Net.HttpStatusCode.BadRequest)
                                {
                                    if(response.Headers.Location != null)
                                    {
                                        url = new Uri(new Uri(url), response.Headers.Location).ToString();
                                    }
                                    // Every redirect is followed with GET, so a POST body is not
                                    // sent again after a redirect.
                                    method = "GET";
                                    continue;
                                }
                            }
                            // Reached for successful responses and for any failure status that is
                            // not a redirect; both are stored the same way.
                            await HandleResponse(task, response, url).ConfigureAwait(false);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including HttpClient timeouts and cancellation, becomes ErrCode
                // -1 with the exception text instead of propagating.
                exeResult.ErrCode = -1;
                exeResult.ErrorMessage = $"执行出错:{e}";
                Log.Warn($"[{task.Id}] Download Execute, 执行出错: {e}");
            }
            return exeResult;
        }

        public string GetCookieUrl(System.Net.Cookie cookie, string url)
        {
            var scheme = cookie.Secure ? "https" : "http";
            var port = string.IsNullOrEmpty(cookie.Port) ? "" : ":" + cookie.Port;
            var domain = cookie.Domain.StartsWith('.') ? cookie.Domain.Substring(1) : cookie.Domain;
            return $"{scheme}://{domain}{port}{cookie.Path}";
        }

        /// <summary>
        /// Stores the response headers as one text block in the HeaderName parameter before the
        /// body is handled. Content headers such as Content-Type live on response.Content and are
        /// not part of this text.
        /// </summary>
        async Task HandleResponse(CrawlTask task, HttpResponseMessage response, string url)
        {
            var headers = response.Headers.ToString();
            task.SetParam(HeaderName, headers, true);
            await SetOutput(task, response).ConfigureAwait(false);
        }

        /// <summary>
        /// Default body handling: decodes the whole body with ResponseEncoding and stores it in the
        /// Output parameter.
        /// </summary>
        protected virtual async Task SetOutput(CrawlTask task, HttpResponseMessage response)
        {
            using (var s = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var sr = new StreamReader(s, Encoding.GetEncoding(ResponseEncoding)))
            {
                var value = await sr.ReadToEndAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(value))
                {
                    // An empty body is stored as {} instead of an empty string.
                    value = "{}";    
                }
                task.SetParam(Output, value, true);
            }
        }

        public override void Load(System.Xml.Linq.XElement element)
        {
            base.Load(element);
            Url = element.Element("Url")?.Value;
            UserAgent = element.Element("UserAgent")?.Value;
            // Url, UserAgent, Referer and Data have no default and stay null when their element is
            // absent. Method, UrlName, HeaderName, TimeOut and the encodings get defaults.
            Method = element.Element("Method")?.Value ?? "GET";
            Referer = element.Element("Referer")?.Value;
            Data = element.Element("Data")?.Value;
            UrlName = element.Element("UrlName")?.Value ?? "url";
            HeaderName = element.Element("HeaderName")?.Value ?? "HeaderName";
            // int.Parse throws on a non-numeric TimeOut, which makes loading fail.
            TimeOut = int.Parse(element.Element("TimeOut")?.Value ?? "10000");
            string defaultEncoding = System.Text.Encoding.UTF8.WebName;
            RequestEncoding = element.Element("RequestEncoding")?.Value ?? defaultEncoding;
            ResponseEncoding = element.Element("ResponseEncoding")?.Value ?? defaultEncoding;
            // Only the exact text "true" disables the proxy.
            DisableProxy = element.Element("DisableProxy")?.Value == "true";
            var headers = element.Element("Headers");
            if (headers != null)
            {
                // Parameter elements without a Name attribute are skipped.
                foreach (var e in headers.Elements("Parameter"))
                {
                    var name = e.Attribute("Name")?.Value;
                    if (!string.IsNullOrEmpty(name))
                    {
                        var v = e.Value;
                        this.Headers[name] = v;
                    }
                }
            }
        }
        public override StepType Type => StepType.Download;
    }
}
