/*
 * A Download variant that takes the downloaded bytes and, when an upload URL is configured, sends
 * them to that URL. It records an outcome code in the Output parameter instead of the body. The
 * code is the upload's HTTP status, or -1 when the upload throws, -2 when the upload URL resolves
 * to empty, and -3 when the file is smaller than MinFileSize. Request building, redirect handling
 * and header storage all come from Download; only SetOutput and Load differ.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DataBrowser.Flow.Steps
{
    public class FileDownloadAndUpload : Download
    {
        public string UploadUrl { get; set; }
        public string UploadMethod { get; set; }
        /// <summary>
        /// In bytes; a value of 0 turns the size check off.
        /// </summary>
        public long MinFileSize { get; set; }
        public ParameterCollection UploadHeaders { get; } = new ParameterCollection();
        public override void Load(System.Xml.Linq.XElement element)
        {
            // MinFileSize is read from an attribute, while the upload settings below are child
            // elements like Download's.
            MinFileSize = long.Parse(element.Attribute("MinFileSize")?.Value ?? "0");
            base.Load(element);
            UploadUrl = element.Element("UploadUrl")?.Value;
            UploadMethod = element.Element("UploadMethod")?.Value ?? "PUT";
            var headers = element.Element("UploadHeaders");
            if (headers != null)
            {
                foreach (var e in headers.Elements("Parameter"))
                {
                    var name = e.Attribute("Name")?.Value;
                    if (!string.IsNullOrEmpty(name))
                    {
                        var v = e.Value;
                        this.UploadHeaders[name] = v;
                    }
                }
            }
        }
        protected override async Task SetOutput(CrawlTask task, HttpResponseMessage response)
        {
            // When the download fails, Output is left unchanged and nothing is uploaded.
            if (!response.IsSuccessStatusCode) 
            {
                return; 
            }
            var content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // For example, with MinFileSize 1024, a 500-byte body stores -3 and is not uploaded.
            if (MinFileSize > 0 && content.Length < MinFileSize)
            {
                task.SetParam(Output, "-3", true);
                return;
            }
            var uploadUrl = task.HandleExpression(UploadUrl);
            if(!string.IsNullOrEmpty(uploadUrl))
            {
                try
                {
                    // Unlike Download, this handler follows redirects automatically. It reuses the
                    // task's cookies, the TimeOut value and the proxy settings.
                    var handler = new SocketsHttpHandler()
                    {
                        MaxConnectionsPerServer = 1000,
                        AllowAutoRedirect = true,
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                        CookieContainer = task.CookieContainer,
                        UseCookies = true,
                        ConnectTimeout = TimeSpan.FromMilliseconds(TimeOut),
                        KeepAlivePingDelay = TimeSpan.FromMilliseconds(TimeOut),
                        UseProxy = Config.ClientConfig.Instance.CommonConfig.UseProxy && !this.DisableProxy,
                        Proxy = DataBrowser.Data.HttpManager.Proxy,
                    };
                    using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(TimeOut) })
                    using (var message = new System.Net.Http.HttpRequestMessage(new HttpMethod(UploadMethod), uploadUrl))
                    {
                        // The same Content-Type rule as Download's headers applies: that entry
                        // sets the body type instead of adding a request header.
                        string contentType = "text/plain";
                        foreach (var kv in UploadHeaders)
                        {
                            var v = task.HandleExpression(kv.Value);
                            if (kv.Key.Equals("Content-Type"))
                            {
                                contentType = v;
                                continue;
                            }
                            message.Headers.Add(kv.Key, v);
                        }
                        
                        using (var byteContent = new ByteArrayContent(content))
                        {
                            byteContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
                            message.Content = byteContent;
                            // No cancellation token is passed, so the upload is bounded only by
                            // the client's TimeOut.
                            using (var resp = await client.SendAsync(message))
                            {
                                var str = await resp.Content.ReadAsStringAsync();
                                // The status is stored as its number whatever it is, for example
                                // 201 or 500.
                                task.SetParam(Output, ((int)resp.StatusCode).ToString(), true);
                                return;
                            }
                        }
                    }
                }
                catch(Exception)
                {
                    // An exception inside this try stores -1. Exceptions raised earlier, such as
                    // while reading the download body, reach Download.Execute's catch instead.
                    task.SetParam(Output, "-1", true);
                    return;
                }
            }
            // Reached only when the resolved upload URL is null or empty.
            task.SetParam(Output, "-2", true);
        }

        public override StepType Type => StepType.FileDownloader;
    }
}
