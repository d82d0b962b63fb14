/*
 * Converts cookies between a plain transferable form and both WebView2 and System.Net cookie
 * types, copying name, value, domain, path, expiry, and the secure and HttpOnly flags. SameSite
 * survives only the WebView2 conversions: System.Net cookies carry none, so it becomes Lax on the
 * way in and is dropped on the way out.
 */
using DataBrowser.Thread;
using Microsoft.Web.WebView2.Core;
using System.Net;

namespace DataBrowser.Flow
{
    public class NetCookie
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Domain { get; set; }

        public string Path { get; set; }

        public DateTime Expires { get; set; }

        public bool IsSecure { get; set; }

        public bool IsHttpOnly { get; set; }

        public CoreWebView2CookieSameSiteKind SameSite { get; set; }

        public CoreWebView2Cookie ToWebCookie(ThreadWebView2 webview)
        {
            // The WebView2 cookie is created and filled on the view's own thread via Run, which
            // WebView2 objects require.
            CoreWebView2Cookie cookie = webview.CoreWebView2.Run(t => t.CookieManager.CreateCookie(Name, Value, Domain, Path));
            // CreateCookie only takes name, value, domain and path, so the flags and expiry are
            // set in a second Run call; the cookie is only built here and is not stored in the
            // browser until it is handed to the cookie manager.
            webview.CoreWebView2.Run(t =>
            {
                cookie.IsHttpOnly = IsHttpOnly;
                cookie.IsSecure = IsSecure;
                cookie.Expires = Expires;
                cookie.SameSite = SameSite;
            });
            return cookie;
        }

        /// <summary>
        /// Reads the WebView2 cookie's properties directly, so it should be called where that
        /// object may be accessed.
        /// </summary>
        public static NetCookie FromWebCookie(CoreWebView2Cookie cookie)
        {
            return new NetCookie()
            {
                Name = cookie.Name,
                Value = cookie.Value,
                Domain = cookie.Domain,
                Path = cookie.Path,
                Expires = cookie.Expires,
                IsSecure = cookie.IsSecure,
                IsHttpOnly = cookie.IsHttpOnly,
                SameSite = cookie.SameSite
            };
        }

        public static NetCookie FromSystemCookie(Cookie cookie)
        {
            return new NetCookie()
            {
                Name = cookie.Name,
                Value = cookie.Value,
                Domain = cookie.Domain,
                Path = cookie.Path,
                Expires = cookie.Expires,
                IsSecure = cookie.Secure,
                IsHttpOnly = cookie.HttpOnly,
                SameSite = CoreWebView2CookieSameSiteKind.Lax
            };
        }

        /// <summary>
        /// The System.Net.Cookie setters validate their input, so a name or value those cookie
        /// rules reject throws here rather than when the cookie is used.
        /// </summary>
        public Cookie ToSystemCookie()
        {
            return new Cookie()
            {
                Name = Name,
                Value = Value,
                Domain = Domain,
                Path = Path,
                Expires = Expires,
                Secure = IsSecure,
                HttpOnly = IsHttpOnly
            };
        }
    }
}
