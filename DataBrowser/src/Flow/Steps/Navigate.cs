/*
 * Navigates the task's WebView to a resolved URL and completes when Loaded reports
 * DOMContentLoaded or when the token is cancelled, both counting as success. Completion goes
 * through task.TaskSource, which Execute sets and CompleteSuccess reads. With NeedRunInfo it also
 * records each requested resource URL in task.ResourceLoadTime and marks a matching entry as
 * finished with an end time when its response arrives. Those handlers and the request filter are
 * removed on the main window's dispatcher once the step completes.
 */
using System.Xml.Linq;
using DataBrowser.Data;
using Microsoft.Web.WebView2.Core;
using DataBrowser.Thread;


namespace DataBrowser.Flow.Steps
{
    public class Navigate : Step, ITaskBrowserEvents
    {
        public string Url { get; set; }
        public bool NeedRunInfo { get; set; }

        public override StepType Type => StepType.Navigate;

        public override async Task<ExecuteStep> Execute(CrawlTask task, CancellationToken cancel)
        {
            // Cleared on each run so recorded entries cover only this navigation.
            task.ResourceLoadTime.Clear();
            var url = task.HandleExpression(Url);
            var completeSource = new TaskCompletionSource<ExecuteStep>();
            // Set before navigating, so Loaded and the cancel callback complete this run's source.
            task.TaskSource = completeSource;
            // Cancellation ends the step as a success, not as an error.
            cancel.Register(() => { CompleteSuccess(task); });
            if (NeedRunInfo)
            {
                // The "*" filter makes WebResourceRequested fire for every URL and resource type.
                task.WebView.Run(t => { t.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All); });
                EventHandler<CoreWebView2WebResourceRequestedEventArgs> webResourceRequested = (s, e) =>
                {
                    // One entry per request, so a URL that is requested twice gets two entries.
                    task.ResourceLoadTime.Add(new ExecuteTime()
                    {
                        Url = e.Request.Uri
                    });
                };

                EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> webResponseReceived = (s, e) =>
                {
                    // Taking the first unfinished entry pairs repeated requests for the same URL
                    // with their responses in order.
                    var info = task.ResourceLoadTime
                        .FirstOrDefault(x => x.Url == e.Request.Uri && !x.Finished);
                    if (info != null)
                    {
                        info.Finished = true;
                        info.End = DateTime.Now;
                    }
                };

                task.WebView.Run(t => { t.WebResourceRequested += webResourceRequested; });
                task.WebView.Run(t => { t.WebResourceResponseReceived += webResponseReceived; });

                // Runs after completion for any reason; detaching happens on the main window's
                // dispatcher, and exceptions there are ignored.
                completeSource.Task.ContinueWith(_ =>
                {
                    MainWindow.Instance.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            task.WebView.Run(t =>
                            {
                                t.WebResourceRequested -= webResourceRequested;
                                t.WebResourceResponseReceived -= webResponseReceived;
                                t.RemoveWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                            });
                        }
                        catch
                        {
                            // ignored
                        }
                    });
                });
            }

            // Listening starts before navigation so events from this load reach the task;
            // CompleteSuccess stops it.
            DataManager.Instance.Listen(task.WebView, task);
            task.WebView.Run(t => { t.Navigate(url); });


            return await completeSource.Task;
        }

        /// <summary>
        /// Any DOMContentLoaded while the step is pending completes it; the URL of the loaded page
        /// is not checked.
        /// </summary>
        public Task Loaded(CrawlTask task, CoreWebView2DOMContentLoadedEventArgs e)
        {
            CompleteSuccess(task);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Guarded so a second trigger, such as a load followed by a cancel, neither stops
        /// listening again nor sets a second result.
        /// </summary>
        private void CompleteSuccess(CrawlTask task)
        {
            var completeSource = task.TaskSource;
            if (!completeSource.Task.IsCompleted)
            {
                DataManager.Instance.StopListen(task.WebView, task);
                completeSource.TrySetResult(SuccessResult(task));
            }
        }

        public override void Load(XElement element)
        {
            base.Load(element);
            Url = element.Attribute("Url")?.Value;
            // Only the exact text "true" enables recording; "True" or "1" leave it off.
            NeedRunInfo = element.Attribute("NeedRunInfo")?.Value == "true";
        }
    }
}
