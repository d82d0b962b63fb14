using DataBrowser.Flow;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using DataCommon;
using DataBrowser.Config;
using DataBrowser.Thread;

namespace DataBrowser.Data
{
    public class CookieManager
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<ThreadWebView2, ThreadWebView2>> m_WebViews = new ConcurrentDictionary<string, ConcurrentDictionary<ThreadWebView2, ThreadWebView2>>();
        private readonly ConcurrentDictionary<ThreadWebView2, string> m_WebviewUserNames = new ConcurrentDictionary<ThreadWebView2, string>();
        private ConcurrentDictionary<ThreadCoreWebView2, string> m_ScriptIds = new ConcurrentDictionary<ThreadCoreWebView2, string>();

        public static CookieManager Instance { get; } = new CookieManager();

        private CookieManager() { }

        /// <summary>
        /// Identity covers name, domain and path. Value and expiry count too, so a refreshed value
        /// or lifetime counts as a change.
        /// </summary>
        private static bool IsSame(Cookie a, Cookie b)
        {
            return a.Name == b.Name && a.Domain == b.Domain && a.Path == b.Path && a.Value == b.Value && a.Expires == b.Expires;
        }

        public bool IsLive(ThreadWebView2 webView)
        {
            if (webView == null)
            {
                return false;
            }
            return m_WebviewUserNames.ContainsKey(webView);
        }

        /// <summary>
        /// Webviews that are not registered fall back to "WebStore", which UpdateCookieToServer
        /// never uploads.
        /// </summary>
        public string GetWebViewUserName(ThreadWebView2 webView)
        {
            if (m_WebviewUserNames.TryGetValue(webView, out var s))
            {
                return s;
            }
            return "WebStore";
        }

        /// <summary>
        /// Registers the webview under its profile name, which is the user name used throughout.
        /// With shared connections it clears the webview's cookies and seeds them from the shared
        /// container.
        /// </summary>
        public void MonitorWebView(ThreadWebView2 webView)
        {
            try
            {
                // The profile name is read through Run, so the CoreWebView2 access happens on the
                // webview's own thread.
                var userName = webView.CoreWebView2.Run(t => t.Profile.ProfileName);
                // Registration happens before any cookie copy. A failure in the copy still leaves
                // the webview tracked, and IsLive treats it as live.
                m_WebviewUserNames[webView] = userName;
                // The lock keeps a profile's set from being created twice or dropped by
                // StopMonitorWebView while this webview joins it.
                lock (m_WebViews)
                {
                    if (!m_WebViews.TryGetValue(userName, out var dict))
                    {
                        dict = new ConcurrentDictionary<ThreadWebView2, ThreadWebView2>();
                        m_WebViews[userName] = dict;
                    }
                    dict[webView] = webView;
                }
                if (ClientConfig.Instance.CommonConfig.SupportShareIp)
                {
                    var cookies = HttpManager.GetCookieContainer(userName).GetAllCookies();
                    webView.CoreWebView2.Run(t => {
                        t.CookieManager.DeleteAllCookies();
                    });
                    foreach (Cookie cookie in cookies)
                    {
                        webView.CoreWebView2.Run(t => {
                            t.CookieManager.AddOrUpdateCookie(t.CookieManager.CreateCookieWithSystemNetCookie(cookie));
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"MonitorWebView exception:{e}");
            }
        }

        /// <summary>
        /// Drops the profile entry once its last webview goes, so lookups by user name never return
        /// an empty set.
        /// </summary>
        public void StopMonitorWebView(ThreadWebView2 webview)
        {
            if (m_WebviewUserNames.TryRemove(webview, out string userName))
            {
                lock (m_WebViews)
                {
                    if (m_WebViews.TryGetValue(userName, out var dict))
                    {
                        dict.TryRemove(webview, out _);
                        if (!dict.Any())
                        {
                            m_WebViews.TryRemove(userName, out _);
                        }
                    }
                }
                m_ScriptIds.TryRemove(webview.CoreWebView2, out _);
            }
        }

        /// <summary>
        /// Replaces the shared store and one webview's cookies with the server's list. A null or
        /// empty payload is treated as an empty list, so it clears everything.
        /// </summary>
        public async Task UpdateCookieFromServer(string userName, string cookie)
        {
            try
            {
                ThreadWebView2 webView = null;
                if (m_WebViews.TryGetValue(userName, out var dict))
                {
                    // Only the first registered webview for the profile is refreshed. Webviews in
                    // one profile share a cookie store, so one is enough.
                    var item = dict.FirstOrDefault();
                    webView = item.Value;
                }
                var cookies = JsonSerializer.Deserialize<List<NetCookie>>(string.IsNullOrEmpty(cookie) ? "[]" : cookie);
                var container = HttpManager.GetCookieContainer(userName);
                // Existing cookies are expired by re-adding them with a past expiry, two days
                // back. This marks them expired in the container so the server list fully replaces
                // them.
                foreach (Cookie oldCookie in container.GetAllCookies())
                {
                    oldCookie.Expired = true;
                    oldCookie.Expires = DateTime.Now.AddDays(-2);
                    container.Add(oldCookie);
                }
                foreach (var c in cookies)
                {
                    container.Add(c.ToSystemCookie());
                }
                // If no webview is registered for this user, only the shared container is updated.
                if (webView != null)
                {
                    webView.CoreWebView2.Run(t => {
                        t.CookieManager.DeleteAllCookies();
                    });
                    foreach (var c in cookies)
                    {
                        webView.CoreWebView2.Run(t => {
                            t.CookieManager.AddOrUpdateCookie(c.ToWebCookie(webView));
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"UpdateCookieFromServer exception: {e}");
            }
        }

        public async Task<List<NetCookie>> GetCookie(string userName, string url)
        {
            try
            {
                ThreadWebView2 webView = null;
                if (m_WebViews.TryGetValue(userName, out var dict))
                {
                    var item = dict.FirstOrDefault();
                    webView = item.Value;
                }
                IEnumerable<NetCookie> netCookies = default;
                // The shared container is the source of truth when connections are shared or no
                // webview exists. Otherwise the cookies are read from the live webview profile.
                if (ClientConfig.Instance.CommonConfig.SupportShareIp || webView == null)
                {
                    var cookies = HttpManager.GetCookieContainer(userName).GetCookies(new Uri(url));
                    netCookies = cookies.Select(x => NetCookie.FromSystemCookie(x));
                    return netCookies.ToList();
                }
                else
                {
                    var webCookies = await webView.CoreWebView2.RunAsync(async t => {
                        var cookies = await t.CookieManager.GetCookiesAsync(url);
                        netCookies = cookies.Select(x => NetCookie.FromWebCookie(x)).ToList();
                        return netCookies;
                    });
                    return webCookies.ToList();
                }
            }
            catch (Exception e)
            {
                Log.Warn($"GetCookie exception: {e}");
            }
            // Any failure yields an empty list rather than an exception.
            return new List<NetCookie>();
        }

        internal string DocumentGetCookie(string userName, Uri url)
        {
            try
            {
                // HttpOnly cookies are left out, matching what page script may see through
                // document.cookie. A cookie with an empty value is written as the bare name.
                var cookies = HttpManager.GetCookieContainer(userName).GetCookies(url).Where(t => !t.HttpOnly).Select(t => t.Name + (string.IsNullOrEmpty(t.Value)? "" : "=" + t.Value));
                var cookieString = string.Join("; ", cookies);
                return cookieString;
            }
            catch (Exception e)
            {
                Log.Warn($"DocumentGetCookie exception: {e}");
                return string.Empty;
            }
        }

        internal void DocumentSetCookie(string userName, Uri url, string value)
        {
            try
            {
                Log.Debug($"[cookie][{userName}][{url}]set");
                var cookie = CookieParser.Parse(url, value);
                // A cookie with an empty name is dropped before it reaches the store.
                if (string.IsNullOrEmpty(cookie.Name))
                {
                    return;
                }
                var container = HttpManager.GetCookieContainer(userName);
                if (cookie != null)
                {
                    container.Add(cookie);
                }
                else
                {
                    container.SetCookies(url, value);
                }
                var urlCookies = container.GetCookies(url);
                // The parsed cookie is copied into every webview of the profile so that their
                // native stores stay in step with the shared container.
                if (m_WebViews.TryGetValue(userName, out var dict))
                {
                    foreach (var item in dict)
                    {
                        var webView = item.Key;
                        var source = item.Key.Run(t => t.Source);
                        var pageCookies = container.GetCookies(source).Where(t => !t.HttpOnly).Select(t => t.Name + (string.IsNullOrEmpty(t.Value) ? "" : "=" + t.Value));
                        var cookieString = string.Join("; ", pageCookies);
                        var netCookie = NetCookie.FromSystemCookie(cookie);
                        webView.CoreWebView2.Run(t => {
                            t.CookieManager.AddOrUpdateCookie(netCookie.ToWebCookie(webView));
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"DocumentSetCookie exception: {e}");
            }
        }

        /// <summary>
        /// Does something only when connections are shared. Otherwise the webview's own store
        /// already holds what the page set.
        /// </summary>
        internal async Task SetCookie(string userName, Uri url, string value)
        {
            try
            {
                if (ClientConfig.Instance.CommonConfig.SupportShareIp)
                {
                    Log.Debug($"[cookie][{userName}][{url}]set");
                    var cookie = CookieParser.Parse(url, value);
                    if (string.IsNullOrEmpty(cookie.Name))
                    {
                        return;
                    }
                    var container = HttpManager.GetCookieContainer(userName);
                    if (cookie != null)
                    {
                        container.Add(cookie);
                    }
                    else
                    {
                        container.SetCookies(url, value);
                    }
                    var urlCookies = container.GetCookies(url);
                    if (m_WebViews.TryGetValue(userName, out var dict))
                    {
                        foreach (var item in dict)
                        {
                            var webView = item.Key;
                            var source = item.Key.Run(t => t.Source);
                            var pageCookies = container.GetCookies(source).Where(t => !t.HttpOnly).Select(t => t.Name + (string.IsNullOrEmpty(t.Value) ? "" : "=" + t.Value));
                            var cookieString = string.Join("; ", pageCookies);
                            var netCookie = NetCookie.FromSystemCookie(cookie);
                            webView.CoreWebView2.Run(t => {
                                t.CookieManager.AddOrUpdateCookie(netCookie.ToWebCookie(webView));
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"SetCookie exception: {e}");
            }
        }

        internal async Task UpdateCookieToServer(string userName, string fromClientId)
        {
            // The fallback profile name returned by GetWebViewUserName is never pushed to the
            // server.
            if(userName == "WebStore")
            {
                return;
            }
            // Nothing is uploaded until the server's cookies for this user have been received.
            // Otherwise an empty or stale local store could overwrite the server copy.
            if (!SignalRManager.Instance.IsCookieReceived(userName))
            {
                return;
            }
            var netCookies = HttpManager.GetCookieContainer(userName).GetAllCookies().Select(x => NetCookie.FromSystemCookie(x));
            var json = JsonSerializer.Serialize(netCookies);
            await DataManager.PostJson<BaseResponse>(ClientConfig.Instance.CommonConfig.SubmitUrl + "/Device/UpdateAndPushCookie", new UpdateCookieRequest {
                ClientId = fromClientId,
                UserName = userName,
                Cookie = json
            });
        }

        /// <summary>
        /// Reports a change only when some non-ignored cookie exists on one side without an
        /// identical match (name, domain, path, value, expiry) on the other. The upload is awaited
        /// only for a real difference and only when uploadToServer is set.
        /// </summary>
        internal async Task CompareCookies(CookieCollection oldCookies, string userName, string clientId, bool uploadToServer)
        {
            var container = HttpManager.GetCookieContainer(userName);
            var newCookies = container.GetAllCookies();
            bool changed = false;
            foreach (Cookie cookie in oldCookies)
            {
                var ignoredCookies = AppConfig.Instance.Configs.SelectMany(t => t.IgnoreCookies).ToList();
                if (ignoredCookies.Contains(cookie.Name))
                {
                    continue;
                }
                if (!newCookies.Any(t => IsSame(t, cookie)))
                {
                    changed = true;
                    break;
                }
            }
            // The second pass catches cookies that were added. The first pass only finds cookies
            // that were removed or altered.
            if (!changed)
            {
                foreach (Cookie cookie in newCookies)
                {
                    var ignoredCookies = AppConfig.Instance.Configs.SelectMany(t => t.IgnoreCookies).ToList();
                    if (ignoredCookies.Contains(cookie.Name))
                    {
                        continue;
                    }
                    if (!oldCookies.Any(t => IsSame(t, cookie)))
                    {
                        changed = true;
                        break;
                    }
                }
            }
            // Non-short-circuit '&' on two bools gives the same result as '&&' here, because
            // neither side has a side effect.
            if (changed & uploadToServer)
            {
                await UpdateCookieToServer(userName, clientId);
            }
        }

        /// <summary>
        /// Both modes route page timers through the host's Delay: setTimeout returns an id that
        /// clearTimeout cancels, and extra arguments reach the callback.
        /// </summary>
        const string TimerScript = @"    (function() {
        var timers = {}, timerId = 0;
        setTimeout = function(a, b, ...args) {
            var id = ++timerId;
            timers[id] = true;
            chrome.webview.hostObjects.DataApi.Delay(b || 0).then(function() {
                if (!timers[id])
                    return;
                delete timers[id];
                if (a instanceof Function)
                    a(...args);
                else
                    eval(a);
            });
            return id;
        }
        clearTimeout = function(id) {
            delete timers[id];
        }
    })();
";

        internal async Task InjectJsSystem(ThreadCoreWebView2 webview, string uri)
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                if (ClientConfig.Instance.CommonConfig.SupportShareIp)
                {
                    // Redefines document.cookie with configurable:false so the page cannot restore
                    // the native accessor. Reads and writes go synchronously through the host
                    // object into the shared container. The OverrideCookie flag stops a second run
                    // in the same document from defining the property twice.
                    var js = @"if (!document.OverrideCookie) {
    document.OverrideCookie = true;
 
    Object.defineProperty(document, 'cookie', {
        configurable: false,
        get: function() {
            return window.chrome.webview.hostObjects.sync.DataApi.DocumentGetCookie();
        },
        set: function(value) {
            window.chrome.webview.hostObjects.sync.DataApi.DocumentSetCookie(value);     
        }
    });

" + TimerScript + "}";
                    builder.AppendLine(js);
                }
                else
                {
                    var js = @"if (!document.OverrideCookie) {
" + TimerScript + "}";
                    builder.AppendLine(js);
                }
                // Any script added earlier is removed before the new one is added, so switching
                // modes never leaves both scripts installed on document creation.
                if (m_ScriptIds.TryGetValue(webview, out var scriptId))
                {
                    webview.Run(t => {
                        t.RemoveScriptToExecuteOnDocumentCreated(scriptId);
                    });
                }
                scriptId = await webview.RunAsync(t => t.AddScriptToExecuteOnDocumentCreatedAsync(builder.ToString()));
                m_ScriptIds[webview] = scriptId;
            }
            catch (Exception e)
            {
                Log.Warn($"InjectJsSystem exception: {e}");
            }
        }
    }
}
