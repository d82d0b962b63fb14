/*
 * Runs a script step and stores the script's result in the task parameter named by Output. The
 * script runs inside the task's WebView2 page when one exists, and otherwise in a ClearScript V8
 * engine. Both paths expose one JsApi instance as a host object. Both also inject a shim that
 * gives scripts the same JsApi.Download, Delay, Run, Finish, Trace and Debug functions. A script
 * that calls Run marks the step as async, and the step then waits for Finish or for the TimeOut
 * timer, which yields an empty string. Load takes the script from the element text, from a Source
 * file next to the definition file, or from server configs.
 */
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Xml.Linq;
using DataBrowser.Config;
using DataBrowser.Data;
using DataBrowser.Thread;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using Microsoft.Web.WebView2.Core;

namespace DataBrowser.Flow.Steps
{
    public class Js : Step, ITaskBrowserEvents
    {
        /// <summary>
        /// Script text filled by Load; it is resolved through task.HandleExpression on each run
        /// before it executes.
        /// </summary>
        public string Expression { get; set; }
        /// <summary>
        /// Path of a script file, relative to the directory of the definition's SourceFile; when
        /// set, it replaces the element text as the script.
        /// </summary>
        public string Source { get; set; }
        /// <summary>
        /// Milliseconds StartTimer waits before an async script is completed with an empty string;
        /// Load defaults it to 30000.
        /// </summary>
        public int TimeOut { get; set; }
        /// <summary>
        /// Only used on the V8 path, where it adds debugging flags and makes the engine pause at
        /// start until a debugger attaches.
        /// </summary>
        public bool Debug { get; set; }

        public override async Task<ExecuteStep> Execute(CrawlTask task, CancellationToken cancel)
        {
            // Resolved first so the saved script, whichever engine runs it and the error log all
            // see the same text.
            var js = task.HandleExpression(Expression);

            // This result object is only returned from the catch block; the success path returns a
            // fresh SuccessResult.
            var exeResult = SuccessResult(task);
            // A new JsApi per run, so IsAsync and the completion source start unset for every
            // execution.
            var jsApi = new JsApi(task, this);
            task.JsApi = jsApi;

            try
            {
                // Records the page URL (null without a WebView) together with the resolved script
                // before it runs.
                DataManager.Instance.SaveScripts(task, task.WebView?.Run(t => t.Source), "JS执行", js);
                string result = string.Empty;
                if (task.WebView != null)
                {
                    // Makes jsApi reachable from page script as chrome.webview.hostObjects.JsApi;
                    // the finally block removes it again.
                    task.WebView.Run(t => { t.AddHostObjectToScript("JsApi", jsApi); });


                    // Defines the wrappers only when JsApi.Download is missing, so injecting again
                    // into the same page keeps the existing ones. Download sends options as a JSON
                    // string and turns the host's JSON reply into a fetch-like object: headers
                    // become [key, value] pairs with entries(), and json() and text() return
                    // promises over Body. Run goes through the sync proxy so that IsAsync is set
                    // on the host before action runs.
                    var jsToInject = @"
var JsApi = JsApi ?? {};
if (!JsApi.Download) {
    JsApi.Download = async function (url, options) {
        if (!options)
            options = null;
        else
            options = JSON.stringify(options);

        let json = await chrome.webview.hostObjects.JsApi.Download(url, options);
        let result = JSON.parse(json);
        result.headers = [];

        for (let i = 0; i < result.Headers.length; i++) {
            let header = [];
            header.push(result.Headers[i].Key);
            header.push(result.Headers[i].Value);
            result.headers.push(header);
        }
        result.headers.entries = function () {
            return result.headers;
        }

        result.json = function () {
            return new Promise((resolve) => (resolve(JSON.parse(result.Body))));
        }
        result.text = function () {
            return new Promise((resolve) => (resolve(result.Body)));
        }
        return result;
    }

    JsApi.Delay = async function (ms) {
        await chrome.webview.hostObjects.JsApi.Delay(ms);
    }

    JsApi.Run = function (action) {
        chrome.webview.hostObjects.sync.JsApi.Run();
        action();
    }

    JsApi.Finish = function (result) {
        chrome.webview.hostObjects.JsApi.Finish(result);
    }

    JsApi.Trace = function (message) {
        chrome.webview.hostObjects.JsApi.Trace(message);
    }
    JsApi.Debug = function (message) {
        chrome.webview.hostObjects.JsApi.Debug(message);
    }

}
";

                    // The shim must be in place before the user script runs, because that script
                    // may call JsApi at top level.
                    await task.WebView.RunAsync(t => t.ExecuteScriptAsync(jsToInject));
                    // ExecuteScriptAsync returns the JSON encoding of the script's completion
                    // value, so a string result arrives quoted; the quotes are removed further
                    // down.
                    result = await task.WebView.RunAsync(t => t.ExecuteScriptAsync(js));
                    // True only if the script called JsApi.Run during this evaluation; the
                    // synchronous value is then dropped in favour of the Finish value, or "" on
                    // timeout.
                    if (jsApi.IsAsync)
                    {
                        // The timeout counts from the end of evaluation, not from the start of the
                        // step.
                        jsApi.StartTimer();
                        result = await jsApi.Source.Task;
                    }
                }
                else
                {
                    // Promise conversion lets scripts await the Task-returning host methods
                    // Download and Delay.
                    var flags = V8ScriptEngineFlags.EnableValueTaskPromiseConversion |
                                V8ScriptEngineFlags.EnableDateTimeConversion;
                    if (Debug)
                    {
                        flags |= V8ScriptEngineFlags.EnableDebugging | V8ScriptEngineFlags.AwaitDebuggerAndPauseOnStart;
                    }

                    using (var engine = new V8ScriptEngine(flags))
                    {
                        // Exposed under the name JintApi; the shim below maps it onto the same
                        // JsApi functions as the WebView path, so one script runs unchanged on
                        // either path.
                        engine.AddHostObject("JintApi", jsApi);

                        var jsToInject = @"
var JsApi = JsApi ?? {};
if (!JsApi.Download) {
    JsApi.Download = async function (url, options) {
        if (!options)
            options = null;
        else
            options = JSON.stringify(options);

        var json = await JintApi.Download(url, options);
        var result = JSON.parse(json);
        result.headers = [];

        for (let i = 0; i < result.Headers.length; i++) {
            let header = [];
            header.push(result.Headers[i].Key);
            header.push(result.Headers[i].Value);
            result.headers.push(header);
        }
        result.headers.entries = function () {
            return result.headers;
        }

        result.json = function () {
            return new Promise((resolve) => (resolve(JSON.parse(result.Body))));
        }
        result.text = function () {
            return new Promise((resolve) => (resolve(result.Body)));
        }
        return result;
    }

    JsApi.Delay = async function (ms) {
        return await JintApi.Delay(ms);
    }

    JsApi.Run = function (action) {
        JintApi.Run();
        action();
    }

    JsApi.Finish = function (result) {
        JintApi.Finish(result);
    }

    JsApi.Trace = function (message) {
        JintApi.Trace(message);
    }
    JsApi.Debug = function (message) {
        JintApi.Debug(message);
    }

}
";
                        // The shim has to run before the user script, for the same reason as on
                        // the WebView path.
                        engine.Execute(jsToInject);

                        var obj = engine.Evaluate(js);
                        if (jsApi.IsAsync)
                        {
                            jsApi.StartTimer();
                            result = await jsApi.Source.Task;
                        }
                        else
                        {
                            // A .NET boolean comes out here as "True" or "False"; the checks below
                            // turn it into lower case.
                            result = obj.ToString();
                        }
                    }
                }


                // Decodes a JSON string literal into its text, for example "\"a\\nb\"" becomes a,
                // a newline, b. JsonNode.ToString on a string value returns it without quotes.
                if (result?.StartsWith("\"") == true && result?.EndsWith("\"") == true)
                {
                    result = System.Text.Json.Nodes.JsonNode.Parse(result).ToString();
                }


                // Gives both engine paths the same spelling for booleans, matching the JSON form
                // that ExecuteScriptAsync produces.
                if (result == "True")
                {
                    result = "true";
                }

                if (result == "False")
                {
                    result = "false";
                }

                // The output name is itself an expression, so it is resolved against the task
                // before the result is stored.
                var output = task.HandleExpression(Output);
                task.SetParam(output, result, true);

                return SuccessResult(task);
            }
            catch (Exception ex)
            {
                // Any failure becomes ErrCode -1 instead of an exception. This includes a failing
                // Download shim setup, a script error or a failed JSON decode. The log line
                // includes the script text.
                exeResult.ErrCode = -1;
                exeResult.ErrorMessage = $"{task.Id}-js执行出错:{ex}";
                Log.Warn($"[{task.Id}] Js Execute exception {ex},\njs:{js}", ex);
                return exeResult;
            }
            finally
            {
                // Runs on success and on error. Exceptions during removal are swallowed so they
                // cannot replace the step's result.
                if (task.WebView != null)
                {
                    try
                    {
                        task.WebView.Run(t => { t.RemoveHostObjectFromScript("JsApi"); });
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        public override void Load(XElement element)
        {
            base.Load(element);
            // Missing attributes fall back to 30000 ms and false; a value that is present but
            // malformed makes int.Parse or bool.Parse throw.
            TimeOut = int.Parse(element.Attribute("TimeOut")?.Value ?? "30000");
            Debug = bool.Parse(element.Attribute("Debug")?.Value ?? "false");
            if (element != null)
            {
                Source = element.Attribute("Source")?.Value;
                if (!string.IsNullOrEmpty(Source))
                {
                    // Server configs are keyed by a forward-slash path. For example, a definition
                    // at flows/a.xml with Source x.js gives the key flows/x.js.
                    if (ClientConfig.Instance.CommonConfig.UseServerConfig)
                    {
                        var file = Path.Combine(Path.GetDirectoryName(Definition.SourceFile), Source)
                            .Replace("\\", "/");
                        Expression = ConfigManager.Configs[file];
                    }
                    else
                    {
                        var file = Path.Combine(Path.GetDirectoryName(Definition.SourceFile), Source);
                        // Read from disk relative to the definition file's directory, using the
                        // platform's path separators.
                        Expression = File.ReadAllText(file);
                    }
                }
                else
                {
                    // Without Source, the script is the element's text content.
                    Expression = element.Value;
                }
            }
        }

        public override StepType Type => StepType.Js;

        /// <summary>
        /// COM-visible with a dual interface, so WebView2 can call it as a host object; the V8 path
        /// uses the same instance directly.
        /// </summary>
        [ClassInterface(ClassInterfaceType.AutoDual)]
        [ComVisible(true)]
        public class JsApi
        {
            private CrawlTask m_Task;
            private Js m_Js;
            /// <summary>
            /// Set only by Run; Execute reads it right after evaluation to decide whether to wait
            /// for Finish.
            /// </summary>
            public bool IsAsync { get; set; }

            /// <summary>
            /// Completed by Finish or by the StartTimer timeout. TrySetResult means the first of
            /// the two wins and later calls are ignored.
            /// </summary>
            public TaskCompletionSource<string> Source { get; } = new TaskCompletionSource<string>();

            public JsApi(CrawlTask task, Js js)
            {
                m_Task = task;
                m_Js = js;
            }

            /// <summary>
            /// Returns a JSON string in the shape the shim expects. Failures also produce a status
            /// 500 reply instead of an exception, so the script's await does not reject.
            /// </summary>
            public async Task<string> Download(string url, string optionsJson)
            {
                try
                {
                    Debug("Download " + url);
                    // Matching is case-insensitive, so a script may write Method or method. Null
                    // or empty options mean GET with no headers and an empty body.
                    DownloadOptions options =
                        string.IsNullOrEmpty(optionsJson)
                            ? null
                            : JsonSerializer.Deserialize<DownloadOptions>(optionsJson, new JsonSerializerOptions()
                            {
                                PropertyNameCaseInsensitive = true
                            });
                    // Dictionary keys are already unique, so each group holds one value; this only
                    // reshapes the map, for example {"a":"1"} becomes {"a":["1"]}.
                    var headers = options?.headers?.GroupBy(t => t.Key)
                        .ToDictionary(t => t.Key, t => t.Select(a => a.Value).ToList()) ?? new();
                    var req = new DataCommon.ClientRequest()
                    {
                        Url = url,
                        Method = options?.method ?? "GET",
                        Headers = headers,
                        Content = options?.body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(options.body),
                        ClientId = ClientConfig.Instance.ClientId,
                        UserName = m_Task.StoreName
                    };
                    var response = await HttpManager.GetResponse(req, true);
                    List<KeyValuePair<string, string>> headerList = new List<KeyValuePair<string, string>>();
                    // Flattens multi-valued headers into one pair per value, so a header with two
                    // values gives two pairs; the shim turns each pair into a [key, value] array.
                    foreach (var header in response.Headers)
                    {
                        foreach (var value in header.Value)
                        {
                            headerList.Add(new KeyValuePair<string, string>(header.Key, value));
                        }
                    }

                    // ok is true only for status 200 to 299. The body is decoded as UTF-8 whatever
                    // the response's content type.
                    var result = System.Text.Json.JsonSerializer.Serialize(new JsResponse()
                    {
                        url = req.Url,
                        status = response?.StatusCode ?? 500,
                        statusText = response?.ReasonPhrase ?? "server internal error",
                        ok = response?.StatusCode >= 200 &&
                             response?.StatusCode
                             < 300,
                        Body = Encoding.UTF8.GetString(response?.Content),
                        Headers = headerList
                    });

                    Debug($"Download {url} result: {response?.StatusCode}");
                    return result;
                }
                catch (Exception ex)
                {
                    Log.Warn($"Js Download Exception: {ex}");

                    // The error text goes into Body, so script code can read it through text().
                    return System.Text.Json.JsonSerializer.Serialize(new JsResponse()
                    {
                        url = url,
                        status = 500,
                        statusText = "server internal error",
                        ok = false,
                        Body = ex.Message,
                        Headers = new List<KeyValuePair<string, string>>()
                    });
                }
            }

            /// <summary>
            /// Lets script pause without blocking the host, for example await JsApi.Delay(500).
            /// </summary>
            public async Task Delay(int ms)
            {
                await Task.Delay(ms);
            }

            /// <summary>
            /// Must be called before the script's evaluation returns, because Execute checks
            /// IsAsync only once, right after evaluation.
            /// </summary>
            public void Run()
            {
                IsAsync = true;
            }

            /// <summary>
            /// The value becomes the step's result; on the WebView path it passes through the same
            /// quote and boolean handling as a synchronous result.
            /// </summary>
            public void Finish(string result)
            {
                Source.TrySetResult(result);
            }

            /// <summary>
            /// Logs at Info, prefixed with the store name and task id; Debug below does the same at
            /// Debug level.
            /// </summary>
            public void Trace(string message)
            {
                Log.Info($"[{m_Task.StoreName}] {m_Task.Id} JsApi Trace: {message}");
            }

            public void Debug(string message)
            {
                Log.Debug($"[{m_Task.StoreName}] {m_Task.Id} JsApi Debug: {message}");
            }

            /// <summary>
            /// Not awaited. After TimeOut ms it completes the source with "" if Finish has not run,
            /// for example after 30 s with the default TimeOut.
            /// </summary>
            public void StartTimer()
            {
                Task.Delay(m_Js.TimeOut).ContinueWith(t =>
                {
                    if (!Source.Task.IsCompleted)
                    {
                        Source.TrySetResult("");
                    }
                });
            }
        }
    }
}
