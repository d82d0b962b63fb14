using DataBrowser.Thread;
using Microsoft.Web.WebView2.Core;

namespace DataBrowser.Flow
{
    /// <summary>
    /// What a running task offers to the code that listens on its webview.
    /// </summary>
    public interface IBrowserEvents
    {
        Task Loaded(CoreWebView2DOMContentLoadedEventArgs e);

        bool NeedResponse(string url);

        Task Response(ThreadCoreWebView2 webview, WebRequest request, WebResponse response);
    }

    /// <summary>
    /// Browser events as a step receives them; a step implements only those it waits for.
    /// </summary>
    public interface ITaskBrowserEvents
    {
        Task Loaded(CrawlTask task, CoreWebView2DOMContentLoadedEventArgs e) => Task.CompletedTask;

        bool NeedResponse(CrawlTask task, string url) => false;

        Task Response(CrawlTask task, WebRequest request, WebResponse response) => Task.CompletedTask;
    }
}
