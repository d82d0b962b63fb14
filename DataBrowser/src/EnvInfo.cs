using Microsoft.Web.WebView2.Core;

namespace DataBrowser
{
    /// <summary>
    /// The shared WebView2 environment and the store (profile) name a window uses in it.
    /// </summary>
    public record EnvInfo(string StoreName, CoreWebView2Environment Env);
}
