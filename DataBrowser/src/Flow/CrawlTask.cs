/*
 * Runs a scripted crawl definition as an ordered list of steps against a WebView. Browser events
 * (DOM loaded, response capture) go to whichever step is current, if it implements
 * ITaskBrowserEvents. Execute runs Definition.Steps under the definition's timeout, then tries
 * Definition.EndSteps, and finally removes the task from Engine. Steps share state through the
 * task: the string parameter bag, Input inherited from the previous step's Output, and the most
 * recently dispatched request/response pair. Expression placeholders such as {ResponseBody} read
 * that pair. Captured responses are queued and drained by one handler at a time.
 */
using System.Net;
using DataBrowser.Config;
using DataBrowser.Data;
using System.Threading.Tasks;
using static DataBrowser.Flow.Steps.Js;
using DataBrowser.Thread;
using NLog;
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Core;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DataBrowser.Flow
{
    public class CrawlTask : IBrowserEvents
    {
        public delegate void CrawlResultEventHandler(string result);

        public event CrawlResultEventHandler CrawlResult;

        /// <summary>
        /// Incremented atomically once per step started, in both the main and the end step lists.
        /// </summary>
        private int _executedSteps;

        public int ExecutedSteps => _executedSteps;

        /// <summary>
        /// Forwards the event only when the current step handles browser events; otherwise it
        /// completes at once.
        /// </summary>
        public Task Loaded(CoreWebView2DOMContentLoadedEventArgs e)
        {
            if (CurrentStep is ITaskBrowserEvents t)
            { 
                return t.Loaded(this, e);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Asks the current step whether the response for this url should be captured, and returns
        /// false when there is no event-aware step.
        /// </summary>
        public bool NeedResponse(string url)
        {
            if (CurrentStep is ITaskBrowserEvents t)
            {
                return t.NeedResponse(this, url);
            }

            return false;
        }

        /// <summary>
        /// Request/response pairs waiting to be handed to the current step in arrival order; a
        /// concurrent queue because Response can enqueue while a drain is running on another
        /// thread.
        /// </summary>
        private ConcurrentQueue<RequestResponse> m_Responses = new ConcurrentQueue<RequestResponse>();

        public void AddResponse(WebRequest request, WebResponse response)
        {
            m_Responses.Enqueue(new RequestResponse() { Request = request, Response = response });
        }

        /// <summary>
        /// 0 when idle, 1 while a HandleStepResponse drain owns the queue.
        /// </summary>
        private int m_HandlingResponse = 0;
        internal async Task HandleStepResponse(ITaskBrowserEvents step)
        {
            // Only one drain runs at a time: if the flag is already 1, this call returns and
            // leaves its queued item to the running drain.
            if (Interlocked.CompareExchange(ref m_HandlingResponse, 1, 0) == 1)
            {
                return;
            }

            try
            {
                while (true)
                {
                    if (!m_Responses.TryDequeue(out var webData))
                    {
                        break;
                    }

                    // Published before the step runs, so placeholders such as {ResponseCode}
                    // evaluated inside step.Response read this pair.
                    m_CurrentWebData = webData;
                    await step.Response(this, webData.Request, webData.Response);
                }
            }
            catch (Exception e)
            {
                // An exception ends this drain; items still queued are picked up by the check
                // below.
                Log.Warn($"[{Id}] HandleStepResponse exception: {e}");
            }
            finally
            {
                Interlocked.CompareExchange(ref m_HandlingResponse, 0, 1);
            }

            // An item enqueued after the last TryDequeue but before the flag was cleared would
            // otherwise sit unprocessed, so a new drain is started in the background.
            if (!m_Responses.IsEmpty)
            {
                Task.Run(() =>
                {
                    return HandleStepResponse(step);
                });
            }
        }

        /// <summary>
        /// Queues the pair and starts a drain without awaiting it, so this callback returns at
        /// once; a response that arrives while the current step is not event-aware is discarded.
        /// </summary>
        public Task Response(ThreadCoreWebView2 webview, WebRequest request, WebResponse response)
        {
            if (CurrentStep is ITaskBrowserEvents t)
            {
                AddResponse(request, response);
                HandleStepResponse(t);
            }

            return Task.CompletedTask;
        }

        private static readonly Random Random = new Random();
        public ThreadCoreWebView2 WebView { get; }

        public string Id { get; }

        public Definition Definition { get; }

        public string Result { get; set; } = string.Empty;

        public ParameterCollection Parameters { get; } = new ParameterCollection();

        public CookieContainer CookieContainer { get; } = new CookieContainer(65536, 65536, 65536);

        /// <summary>
        /// 资源加载时间记录
        /// </summary>
        public List<ExecuteTime> ResourceLoadTime { get; } = new List<ExecuteTime>();

        /// <summary>
        /// A null or empty taskId is replaced by a new GUID in 32-digit hex form. StoreName is read
        /// from the WebView profile only when a WebView is given. A later parameter with the same
        /// key overwrites an earlier one.
        /// </summary>
        public CrawlTask(ThreadCoreWebView2 webView, List<Parameter> parameters, Definition definition, string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                taskId = Guid.NewGuid().ToString("N");
            }

            this.WebView = webView;
            if (webView != null)
            {
                this.StoreName = webView.Run(t => t.Profile.ProfileName);
            }

            this.Id = taskId;
            this.Definition = definition;
            foreach (Parameter parameter in parameters)
            {
                Parameters[parameter.Key] = parameter.Value;
            }
        }

        public void SetParam(string key, string value, bool writeLog = true)
        {
            Parameters[key] = value;
            // Logs only when both the global script-log switch and writeLog are on; the message
            // includes CurrentStep.LineNumber.
            if (ClientConfig.Instance.CommonConfig.WriteScriptLog && writeLog)
            {
                Log.Debug($"[{Id}, {Definition.Name}, xml位置{CurrentStep.LineNumber}] 设置变量{key}:{value}");
            }
        }

        /// <summary>
        /// Built-in system values take priority over user parameters, and an unknown key is
        /// returned unchanged so literals pass through: GetParam("taskId") gives Id, and
        /// GetParam("abc") with no such parameter gives "abc".
        /// </summary>
        public string GetParam(string key, string param = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }

            string systemValue = GetSystemParameter(key, param);
            if (!string.IsNullOrEmpty(systemValue))
            {
                return systemValue;
            }

            string value;
            if (Parameters.TryGetValue(key, out value))
            {
                return value;
            }

            return key;
        }

        public Step LastStep { get; set; }

        public Step CurrentStep { get; set; }

        public string ProxyHost { get; set; }

        /// <summary>
        /// Main steps get a token that cancels after Definition.TimeOut. If they throw, the
        /// exception is only logged and the end steps still run. End steps get a token that never
        /// cancels. Result is returned when the end steps finish without throwing, even if the main
        /// steps failed. The task is removed from Engine on both the success and the failure path.
        /// </summary>
        public async Task<string> Execute()
        {
            try
            {
                using (CancellationTokenSource cancel = new CancellationTokenSource(Definition.TimeOut))
                {
                    this._exeResult = await ExecuteSteps(Definition.Steps, cancel.Token);
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Warn<Exception>("Execute Steps exception:{0}", e);
            }

            try
            {
                using (CancellationTokenSource cancel = new CancellationTokenSource())
                {
                    await ExecuteSteps(Definition.EndSteps, cancel.Token);
                    // Finished is set only when the end steps complete without an exception.
                    Finished = true;
                    return Result;
                }
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().Warn<Exception>("Execute EndSteps exception:{0}", e);
            }
            finally
            {
                Engine.Instance.RemoveTask(this);
            }

            //失败返回空
            return string.Empty;
        }

        /// <summary>
        /// Outcome of the main step list; it stays null if they threw.
        /// </summary>
        private ExecuteStep? _exeResult;


        public ExecuteStep? GetExecuteStepResult()
        {
            return _exeResult;
        }

        /// <summary>
        /// Runs steps in order and returns the first failing step's result. The Cancel flag is
        /// checked before each step. On success it returns ErrCode 0 with the last executed step.
        /// </summary>
        public async Task<ExecuteStep> ExecuteSteps(List<Step> steps, CancellationToken cancel)
        {
            foreach (var step in steps)
            {
                if (_canceled)
                {
                    return new ExecuteStep()
                    {
                        ErrCode = -1,
                        ErrorMessage = "任务取消执行",
                        Step = CurrentStep,
                        Task = this
                    };
                }

                Interlocked.Increment(ref _executedSteps);

                // A step with empty Input inherits the previous step's Output. CurrentStep
                // persists between calls, so the first end step can inherit from the last main
                // step.
                LastStep = CurrentStep;
                CurrentStep = step;
                if (string.IsNullOrEmpty(CurrentStep.Input) && LastStep != null)
                {
                    CurrentStep.Input = LastStep.Output;
                }

                if (!string.IsNullOrEmpty(step.BeginLog))
                {
                    Log.Info($"[{Id}] {step.Type} BeginLog {HandleExpressionAndParam(step.BeginLog)}");
                }

                // ConfigureAwait(false) lets the rest of the loop continue off the caller's
                // context.
                ExecuteStep result = await step.Execute(this, cancel).ConfigureAwait(false);

                if (!string.IsNullOrEmpty(step.EndLog))
                {
                    if (result.Result)
                    {
                        Log.Info($"[{Id}] {step.Type} EndLog {HandleExpressionAndParam(step.EndLog)}");
                    }
                    else
                    {
                        Log.Info($"[{Id}] {step.Type} EndLog $\"执行失败 ErrCode:{result.ErrCode}, ErrorMessage:{result.ErrorMessage}, EndLog {HandleExpressionAndParam(step.EndLog)}");
                    }
                } 
                
                // The failure is logged here even when EndLog has already logged it above.
                if (!result.Result)
                {
                    Log.Info($"[{Id}] {step.Type} EndLog $\"执行失败 ErrCode:{result.ErrCode}, 执行失败 :{step.LineNumber}");
                    return result;
                }
            }

            return new ExecuteStep()
            {
                ErrCode = 0,
                ErrorMessage = "执行成功",
                Step = CurrentStep,
                Task = this
            };
        }

        /// <summary>
        /// Replaces each {name} or {name:param} placeholder with a system value, else a parameter
        /// value, and leaves unknown placeholders as written. Whitespace around the parts is
        /// allowed, but the name may not contain braces, whitespace or a colon. Example:
        /// "id={taskId}" becomes "id=" plus Id, and "{ResponseBody:GBK}" decodes the current
        /// response body as GBK.
        /// </summary>
        public string HandleExpression(string expression)
        {
            string e = expression;
            if (string.IsNullOrEmpty(e))
            {
                return e;
            }

            e = Regex.Replace(e, @"\{\s*(?<name>[^\{\}\s:]*)(\s*:\s*(?<param>[^\{\}\s]*))?\s*\}", match =>
            {
                string name = match.Groups["name"].Value;
                string systemValue = GetSystemParameter(name, match.Groups["param"].Value);
                if (!string.IsNullOrEmpty(systemValue))
                {
                    return systemValue;
                }

                if (Parameters.ContainsKey(name))
                {
                    return Parameters[name];
                }

                return match.Value;
            });
            return e;
        }

        /// <summary>
        /// Returns null for a name that is not built in; callers also treat an empty result as "not
        /// a system value". Request and response names read m_CurrentWebData, snapshotted once at
        /// the top.
        /// </summary>
        private string GetSystemParameter(string name, string param = null)
        {
            RequestResponse webData = m_CurrentWebData;
            switch (name)
            {
                case "random":
                    double rnd = Random.NextDouble();
                    // The invariant culture keeps the decimal separator as '.' whatever the
                    // machine's locale.
                    return rnd.ToString(CultureInfo.InvariantCulture);
                case "taskId":
                    return Id;
                case "RequestHeader":
                {
                    string? header = param;
                    // The key must match exactly; a missing header yields an empty string.
                    return webData.Request.Headers.FirstOrDefault(t=>t.Key==header).Value ?? string.Empty;
                }
                case "RequestMethod":
                    return webData.Request.Method;
                case "ResponseCode":
                    return webData.Response.StatusCode.ToString();
                case "ResponseBody":
                {
                    string? encoding = param;
                    // With no encoding given, as in {ResponseBody}, the bytes are decoded as
                    // UTF-8.
                    if (string.IsNullOrEmpty(encoding))
                    {
                        encoding = "UTF-8";
                    }

                    return Encoding.GetEncoding(encoding).GetString(webData.Response.Content);
                }
                case "ClientId":
                    return ClientConfig.Instance.ClientId;
                case "FilePath":
                    // Application base directory plus "Files/" with backslashes turned into
                    // slashes; for example, C:\app\ becomes C:/app/Files/.
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files/").Replace("\\", "/");
                case "RequestUrl":
                    return webData.Request.Uri;
                case "RequestBody":
                {
                    string? encoding = param;
                    if (string.IsNullOrEmpty(encoding))
                    {
                        encoding = "UTF-8";
                    }

                    return Encoding.GetEncoding(encoding).GetString(webData.Request.Content);
                }
                case "ResponseBodyRaw":
                {
                    // Base64 of the raw response bytes; unlike the other request and response
                    // names, this gives an empty string when no pair or content is present.
                    return Convert.ToBase64String(webData?.Response?.Content ?? Array.Empty<byte>());      
                }
                case  "ResponseHeader":
                {
                    string? header = param;
                    return webData.Response.Headers.FirstOrDefault(t => t.Key == header).Value ?? string.Empty;
                }
                case "SubmitUrl":
                    return ClientConfig.Instance.CommonConfig.SubmitUrl;
                case "NavigateResources":
                    return System.Text.Json.JsonSerializer.Serialize(ResourceLoadTime);

                default:
                    break;
            }

            return null;
        }

        public string HandleExpressionAndParam(string expression)
        {
            // Placeholders are expanded first, then the whole result is looked up as a parameter
            // key, falling back to the expanded text itself.
            return GetParam(HandleExpression(expression));
        }

        private bool _canceled;

        /// <summary>
        /// Only sets a flag: the running step is not interrupted, and ExecuteSteps stops before the
        /// next step.
        /// </summary>
        public void Cancel()
        {
            _canceled = true;
        }
        public TaskCompletionSource<ExecuteStep> TaskSource { get; set; }
        public bool Finished { get; private set; }


        //webview存储名称
        public string StoreName { get; internal set; }

        public string WindowName { get; internal set; }

        public JsApi JsApi { get; internal set; }

        public bool PdfCanceled;

        private RequestResponse m_CurrentWebData;

        /// <summary>
        /// Subscribers are notified before Result is updated.
        /// </summary>
        public virtual void OnCrawlResult(string result)
        {
            CrawlResult?.Invoke(result);
            Result = result;
        }

        /// <summary>
        /// Any deserialization exception, including invalid JSON, yields default instead of
        /// propagating.
        /// </summary>
        public static T?TryParseJson<T>(string json) where T : new()
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json);
            }
            catch
            {
                return default;
            }
        }
    }
}
