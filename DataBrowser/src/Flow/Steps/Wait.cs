/*
 * Waits until the WebView either loads a page whose URL matches the Url pattern or, in Response
 * mode, reports a response to a matching request. Cancellation also completes the step as a
 * success. Execute sets task.TaskSource and starts listening through DataManager; the first
 * completion sets the result and stops listening. NeedResponse lets the listener decide which
 * requests are reported to Response.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DataBrowser.Data;
using DataBrowser.Thread;
using Microsoft.Web.WebView2.Core;

namespace DataBrowser.Flow.Steps
{
    public class Wait : Step, ITaskBrowserEvents
    {
        public override StepType Type => StepType.Wait;

        public string Url { get; set; }

        /// <summary>
        /// Rebuilt on every Execute and read by Loaded and Response, so those callbacks see the
        /// pattern of the current run.
        /// </summary>
        private Regex m_UrlRegEx;
        public WaitType WaitType { get; set; }


        public override Task<ExecuteStep> Execute(CrawlTask task, CancellationToken cancel)
        {
            var completeSource = new TaskCompletionSource<ExecuteStep>();
            task.TaskSource = completeSource;

            // The regex is built from the resolved expression once per run. An empty Url gives an
            // empty regex, which matches any URL.
            m_UrlRegEx = new Regex(task.HandleExpression(Url) ?? string.Empty);

            DataBrowser.Data.DataManager.Instance.Listen(task.WebView, task);

            // Registered once TaskSource is set, so an already cancelled token completes this run;
            // the registration is released when the run completes.
            var registration = cancel.Register(() => { CompleteSuccess(task); });
            completeSource.Task.ContinueWith(_ => registration.Dispose());
            return completeSource.Task;
        }

        /// <summary>
        /// Only acts in Load mode. It tests the WebView's current Source against the pattern, not
        /// anything carried in e.
        /// </summary>
        public async Task Loaded(CrawlTask task, CoreWebView2DOMContentLoadedEventArgs e)
        {
            if (WaitType == WaitType.Load)
            {
                var url = task.WebView.Run(t => t.Source);

                if (m_UrlRegEx.IsMatch(url))
                {
                    CompleteSuccess(task);
                }
            }
        }

        /// <summary>
        /// Logs on every call, including calls after completion, but sets the result and stops
        /// listening only once.
        /// </summary>
        private void CompleteSuccess(CrawlTask task)
        {
            Log.Debug(
                $"[{task.Id}] {task.Definition.Name} Wait Success, Type:{WaitType}, Url:{Url}");
            var completeSource = task.TaskSource;

            if (!completeSource.Task.IsCompleted)
            {
                completeSource.TrySetResult(SuccessResult(task));
                DataBrowser.Data.DataManager.Instance.StopListen(task.WebView, task);
            }
        }

        public bool NeedResponse(CrawlTask task, string requestUrl)
        {
            var regex = new Regex(task.HandleExpression(Url) ?? string.Empty);
            if (regex.IsMatch(requestUrl))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ignored in Load mode, so in that mode a matching response never completes the step.
        /// </summary>
        public Task Response(CrawlTask task, WebRequest request, WebResponse response)
        {
            if (WaitType != WaitType.Response)
                return Task.CompletedTask;

            if (m_UrlRegEx.IsMatch(request.Uri))
            {
                CompleteSuccess(task);
            }

            return Task.CompletedTask;
        }

        public override void Load(XElement element)
        {
            base.Load(element);
            var waitType = element.Attribute("WaitType")?.Value ?? "Load";
            // Enum.Parse is case-sensitive and throws for a name that is not a WaitType member; a
            // missing attribute means Load.
            WaitType = Enum.Parse<WaitType>(waitType);
            Url = element.Attribute("Url")?.Value;
        }
    }
}
