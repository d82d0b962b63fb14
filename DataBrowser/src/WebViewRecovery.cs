/*
 * Keeps windows working when the process behind their embedded WebView2 fails. Protect subscribes
 * to the core object's ProcessFailed event and records the window, the control and two callbacks
 * in two maps, one keyed by window and one by CoreWebView2. On a failure, the handler looks up
 * that record and posts work to the current synchronization context. Render-process exits trigger
 * a reload of the page, while browser exits and unresponsive renderers trigger a rebuild with a
 * replacement WebView2. When a window closes, both map entries and the event subscription are
 * removed.
 */
using DataBrowser.Data;
using DataBrowser.Thread;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DataBrowser;

public static class WebViewRecovery
{
    /// <summary>
    /// 关注失败的Window, 防止失效时引起程序崩溃。Window中只能嵌入一个WebView2, WebView2只能VISIBLE
    /// 
    /// 由于在WinForms中存在Bug，不能重新创建CoreWebView2Controller。所以，为了实现WebView_ProcessFailed处理，实现思路如下：
    /// 第一步：存储WebView2/Window/Recreate方法
    /// 第二部：响应WebView_ProcessFailed
    /// 第三部：响应原始WebView2.Window关闭
    /// 第四步：在UI线程通过自动重建WebView2控件实现FIX
    /// 
    /// </summary>
    public static void Protect(Window window, ThreadWebView2 webView, Action<ThreadWebView2> beforeRecreate, Action<ThreadWebView2> afterRecreate)
    {
        try
        {
            webView.CoreWebView2.Run(t =>
            {
                t.ProcessFailed += WebView_ProcessFailed;
            });

            var info = new RecreateInfo(window, webView, beforeRecreate, afterRecreate);
            // Indexer assignment overwrites any existing record for the window; this is how a
            // replacement control supersedes the old one when GetReplacementControl calls Protect
            // again.
            m_RecreateInfo[window] = info;
            // Run(t => t) yields the raw CoreWebView2, the same object the ProcessFailed handler
            // receives as sender, so the handler can find this record.
            m_WebViews[webView.CoreWebView2.Run(t => t)] = info;

            window.Closing += Window_Closing;
        }
        catch (Exception ex)
        {
            // Errors are only logged, and the window may be left without recovery.
            Log.Warn($"WebViewRecovery Protect: {ex}");
        }
    }

    /// <summary>
    /// 响应WebView2子窗口关闭
    /// </summary>
    private static void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var window = sender as Window;
        window!.Closing -= Window_Closing;

        // Only a protected window has a record, so a repeated Closing event does nothing here.
        if (m_RecreateInfo.TryRemove(window, out var info))
        {
            m_WebViews.TryRemove(info.WebView.CoreWebView2.Run(t => t), out _);
            info.WebView.CoreWebView2.Run(t =>
            {
                t.ProcessFailed -= WebView_ProcessFailed;
            });
        }
    }

    record RecreateInfo(Window Window, ThreadWebView2 WebView, Action<ThreadWebView2> Before, Action<ThreadWebView2> After);
    static ConcurrentDictionary<Window, RecreateInfo> m_RecreateInfo = new();
    static ConcurrentDictionary<CoreWebView2, RecreateInfo> m_WebViews = new();

    /// <summary>
    /// 在UI线程中重建WebView2
    /// </summary>
    private static async Task GetReplacementControl(Window window)
    {
        if (!m_RecreateInfo.TryGetValue(window, out var info))
        {
            return;
        }

        // Detaching the handler and removing the old key stop a late event from the failed core
        // object from starting a second recovery.
        info.WebView.CoreWebView2.Run(t =>
        {
            t.ProcessFailed -= WebView_ProcessFailed;
        });
        m_WebViews.TryRemove(info.WebView.CoreWebView2.Run(t => t), out _);

        // Before runs while the old control is still in place; After receives the new control
        // before its core object exists.
        info.Before(info.WebView);

        var replacementControl = new WebView2();
        // BeginInit defers initialization so that the CreationProperties and Source of the failed
        // control can be copied first.
        replacementControl.BeginInit();
        replacementControl.CreationProperties = info.WebView.Run(t => t.CreationProperties);
        var source = info.WebView.Run(t => t.Source);
        var userName = CookieManager.Instance.GetWebViewUserName(info.WebView);
        var thread = new ThreadWebView2(replacementControl);
        info.After(thread);

        try
        {
            var env = await EnvManager.Instance.GetEnv(userName);
            await replacementControl.EnsureCoreWebView2Async(env.Env);
            CookieManager.Instance.MonitorWebView(new ThreadWebView2(replacementControl));
            // A null Source falls back to about:blank.
            replacementControl.Source = source ?? new Uri("about:blank");
            replacementControl.EndInit();

            // Re-protecting registers the new core object and replaces the window's record, so
            // later failures recover the replacement.
            Protect(info.Window, new ThreadWebView2(replacementControl), info.Before, info.After);
        }
        catch (Exception ex)
        {
            // Errors are logged rather than rethrown, because this runs inside a posted callback.
            Log.Warn("GetReplacementControl init webview exception: " + ex.Message);
        }

    }

    /// <summary>
    /// 在SynchronizationContext.Post中调用
    /// </summary>
    private static async void WebView_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Warn($"WebView_ProcessFailed: kind {e.ProcessFailedKind}, reason {e.Reason} code {e.ExitCode}, description {e.ProcessDescription}");

        var webView = sender as CoreWebView2;
        // Events from core objects that were never registered by Protect, or were already
        // unregistered, are ignored.
        if (!m_WebViews.TryGetValue(webView, out var info))
        {
            return;
        }

        // Failure kinds not listed in this switch get only the log line above.
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                {
                    // Posting defers the rebuild until this handler has returned. If there is no
                    // SynchronizationContext, nothing is posted and no recovery happens.
                    SynchronizationContext.Current?.Post(async _ =>
                    {
                        await GetReplacementControl(info.Window);
                    }, null);
                    break;
                }

            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            // In these cases the browser process is still running, so reloading the same control
            // is enough.
            case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                {
                    SynchronizationContext.Current?.Post(_ =>
                    {
                        try
                        {
                            info.WebView.Run(t => t.Reload());
                        }
                        catch (Exception ex)
                        {
                            Log.Warn("WebView_ProcessFailed reload failed: " + ex.Message);
                        }
                    }, null);
                    
                    break;
                }
        }
    }
}
