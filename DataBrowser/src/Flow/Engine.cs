/*
 * Keeps a single registry of running CrawlTasks, holding one per webview and one per window name
 * for standalone tasks. Registering a task replaces and cancels the previous one under the same
 * key, and first completes its pending script step with the Cancelled result. Script callbacks
 * reach the right task through FinishStep, which looks the task up by webview. RemoveTask deletes
 * an entry only while it still points at that task, so a late finish cannot evict a newer task.
 */
using DataBrowser.Config;
using DataBrowser.Data;
using DataBrowser.Flow.Steps;
using DataBrowser.Invoice;
using DataBrowser.Thread;
using InvoiceVerify.Models;
using Microsoft.AspNetCore.Http;
using NLog;
using System.Collections.Concurrent;
using System.ComponentModel.Design.Serialization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using DataCommon;

namespace DataBrowser.Flow
{
    public class Engine
    {
        /// <summary>
        /// Tasks that run in a webview, keyed by that webview.
        /// </summary>
        ConcurrentDictionary<ThreadCoreWebView2, CrawlTask> m_Executings = new ConcurrentDictionary<ThreadCoreWebView2, CrawlTask>();
        /// <summary>
        /// Tasks created without a webview, keyed by their WindowName.
        /// </summary>
        ConcurrentDictionary<string, CrawlTask> m_ExecutingStandalones = new ConcurrentDictionary<string, CrawlTask>();

        public static Engine Instance { get; } = new Engine();

        private Engine()
        {

        }

        public CrawlTask? GetExecutingTask(ThreadCoreWebView2 webview)
        {
            m_Executings.TryGetValue(webview, out CrawlTask? result);
            return result;
        }

        /// <summary>
        /// Has no effect unless a task is registered for this webview and its current step is a
        /// Javascript step.
        /// </summary>
        public void FinishStep(ThreadCoreWebView2 webview, bool result, string output)
        {
            if (m_Executings.TryGetValue(webview, out var context) && context != null)
            {
                if (context.CurrentStep is Steps.Javascript javascript)
                {
                    javascript.Finish(context, result, output);
                }
            }
        }

        /// <summary>
        /// Returns false when no task is registered for the webview. Otherwise it writes the
        /// base64-decoded content below the download folder, and any error (a path outside the
        /// folder, bad base64, or IO) is logged and also returns false.
        /// </summary>
        public async Task<bool> SaveResponse( ThreadCoreWebView2 webView, string file, string content)
        {
            if (!m_Executings.TryGetValue(webView, out var context))
            {
                return false;
            }
            try
            {
                {
                    file = GetDownloadPath(file);
                    string folder = Path.GetDirectoryName(file);
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    File.WriteAllBytes(file, Convert.FromBase64String(content));
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warn("SaveResponse exception: {0}", e);
                return false;
            }
        }

        private static string GetDownloadPath(string file)
        {
            // The trailing separator makes the prefix test exact, so a sibling such as
            // "FileDownloadX" does not match.
            string baseFolder = Path.GetFullPath("FileDownload").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The path is resolved against the current working directory. Example: "a\b.txt" stays
            // inside FileDownload, while "..\x" resolves outside it and throws.
            string fullPath = Path.GetFullPath(@"FileDownload\" + file);
            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("路径不在下载目录中");
            }
            return fullPath;
        }





        /// <summary>
        /// A task with a WebView is keyed by that webview; otherwise it is keyed by WindowName.
        /// </summary>
        internal void SetExecutingTask(CrawlTask task)
        {
            if(task.WebView != null)
            {
                if (m_Executings.TryRemove(task.WebView, out var old))
                {
                    // The old task is cancelled before its step is completed.
                    old.Cancel();
                    {
                        if (!old.Finished && old.CurrentStep is Steps.Javascript javascript)
                        {
                            var error = old.Definition.ErrorHandler.Cancelled;
                            if (error != null)
                            {
                                // The Cancelled result expression is evaluated by the new task,
                                // not the old one.
                                javascript.Finish(old, false, task.HandleExpression(error.Result));
                            }
                            else
                            {
                                javascript.Finish(old, false, "请配置ErrorHandler的Cancelled");
                            }
                        }
                    }
                }
                m_Executings[task.WebView] = task;
            }
            else
            {
                if (m_ExecutingStandalones.TryRemove(task.WindowName, out var old))
                {
                    old.Cancel();
                    if (!old.Finished && old.CurrentStep is Steps.Js)
                    {
                        var error = old.Definition.ErrorHandler.Cancelled;
                        if (error != null)
                        {
                            // A standalone task's Js step is completed through the old task's
                            // JsApi instead of a Javascript step.
                            old.JsApi.Finish(task.HandleExpression(error.Result));
                        }
                        else
                        {
                            old.JsApi.Finish("请配置ErrorHandler的Cancelled");
                        }
                    }
                }
                m_ExecutingStandalones[task.WindowName] = task;
            }
        }

        internal void RemoveTask(CrawlTask task)
        {
            if(task.WebView != null)
            {
                if (m_Executings.TryGetValue(task.WebView, out var t) && t == task)
                {
                    // This KeyValuePair overload removes the entry only if it still maps to this
                    // task, which guards against a replacement made between the check and the
                    // removal.
                    m_Executings.TryRemove(new KeyValuePair<ThreadCoreWebView2, CrawlTask>(task.WebView, task));
                }
            }
            else
            {
                if (m_ExecutingStandalones.TryGetValue(task.WindowName, out var t) && t == task)
                {
                    m_ExecutingStandalones.TryRemove(new KeyValuePair<string, CrawlTask>(task.WindowName, task));
                }
            }
        }

        /// <summary>
        /// Drops the entry without cancelling or finishing the task.
        /// </summary>
        internal void RemoveWebView(ThreadCoreWebView2 webview)
        {
            if (webview == null)
            {
                return;
            }
            m_Executings.TryRemove(webview, out var context);
        }
    }
}
