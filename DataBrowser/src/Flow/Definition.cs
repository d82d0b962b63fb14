/*
 * Turns a flow definition written as XML into settings, error-handler results, constants, required
 * cookie and parameter names, and two ordered lists of steps. Each step is created by reflection
 * from its element name, and the owning Definition is passed to it. Start merges the constants
 * with the caller's parameters into a CrawlTask and registers that task with Engine, which cancels
 * whatever task held the same webview or window name. WebResponse turns captured response data
 * back into a WebView2 response object.
 */
using DataBrowser.Thread;
using NLog;
using System.Xml.Linq;
namespace DataBrowser.Flow
{
    /// <summary>
    /// Plain data holder for window placement and options; nothing in this file reads it.
    /// </summary>
    public class PopupOption
    {
        public string windowName { get; set; }
        public string title { get; set; }
        public string url { get; set; }
        public int left { get; set; }
        public int top { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public bool topMost { get; set; }
        public bool standAlone { get; set; }
        public string storeName { get; set; }
        public bool visible { get; set; }
    }

    public class Definition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Debug { get; set; }
        public int TimeOut { get; set; }
        public bool Standalone { get; set; }
        public ErrorHandler ErrorHandler { get; set; } = new ErrorHandler();

        /// <summary>
        /// Returns false when the root element is not named Definition, or when any parse step
        /// throws, because the catch below covers the whole body. Xml is assigned before parsing,
        /// so it keeps the text even when loading fails.
        /// </summary>
        public bool Load(string xml)
        {
            try
            {
                this.Xml = xml;
                // SetLineInfo is needed so that Step.Load can record each step element's
                // "line:position" for diagnostics.
                XElement? root = XDocument.Parse(xml, LoadOptions.SetLineInfo).Element("Definition");
                if(root == null)
                {
                    return false;
                }

                // A missing TimeOut attribute becomes 60000. Non-numeric text makes int.Parse
                // throw, and Load then returns false.
                TimeOut = int.Parse(root.Attribute("TimeOut")?.Value ?? "60000");
                this.Id = GetAttribute(root, "Id");
                // bool.Parse accepts "true" or "false" in any letter case. Any other text throws,
                // and Load then returns false.
                this.Debug = bool.Parse(GetAttribute(root, "Debug") ?? "false");
                Name = GetAttribute(root, "Name");
                Standalone = bool.Parse(GetAttribute(root, "Standalone") ?? "false");

                {
                    XElement? errorNode = root.Element("ErrorHandler");
                    if (errorNode != null)
                    {
                        // The element name picks the slot, and its text becomes the Result that
                        // Engine later passes through HandleExpression. Unknown element names are
                        // ignored. If a name repeats, the later element overwrites the earlier
                        // one.
                        foreach(XElement error in errorNode.Elements())
                        {
                            string code = error.Value ?? "";
                            ErrorHandlerConfig handler = new ErrorHandlerConfig()
                            {
                                Result = code,
                            };
                            if(error.Name == "StepTimeout")
                            {
                                ErrorHandler.StepTimeout = handler;
                            }
                            else if(error.Name == "TaskTimeout")
                            {
                                ErrorHandler.TaskTimeout = handler;
                            }
                            else if (error.Name == "Cancelled")
                            {
                                ErrorHandler.Cancelled = handler;
                            }
                        }
                    }
                }

                {
                    XElement? consts = root.Element("Consts");
                    if (consts != null)
                    {
                        // Only Parameter children that have a non-empty Name attribute are kept. A
                        // repeated name keeps the last value.
                        foreach (var constNode in consts.Elements("Parameter"))
                        {
                            string? key = GetAttribute(constNode, "Name");
                            if (!string.IsNullOrEmpty(key))
                            {
                                string value = constNode.Value;
                                Consts[key] = value;
                            }
                        }
                    }

                    string? needCookies = root.Element("NeedCookies")?.Value;
                    if (!string.IsNullOrEmpty(needCookies))
                    {
                        // The split does not trim, so "a, b" yields "a" and " b", with a leading
                        // space.
                        string[] cookies = needCookies.Split(',');
                        NeedCookies.AddRange(cookies);
                    }

                    string? needParams = root.Element("NeedParams")?.Value;
                    if(!string.IsNullOrEmpty(needParams))
                    {
                        string[] paramNames = needParams.Split(',');
                        NeedParams.AddRange(paramNames);
                    }

                }

                // The lists are not cleared first, so calling Load twice on the same object
                // appends a second copy of the steps.
                GetSteps(root.Element("Steps"), Steps, this);
                GetSteps(root.Element("EndSteps"), EndSteps, this);

                return true;
            }
            catch (Exception ex)
            {
                // Id may still be null here if the failure happened before it was read.
                Log.Warn($"[{Id}] Definition Load exceptin: {ex} ");
            }
            return false;
        }

        public string Xml { get; set; }

        /// <summary>
        /// The element's local name selects a type: for example, &lt;Wait/&gt; resolves
        /// "DataBrowser.Flow.Steps.Wait". Names with no such type, or types that are not Steps, are
        /// skipped silently. Definition is set before Load so that the step can use it while
        /// loading.
        /// </summary>
        public static void GetSteps(XElement? node, List<Step> steps, Definition definition)
        {
            if (node != null)
            {
                foreach (XElement step in node.Elements())
                {
                    string type = step.Name.LocalName;
                    Type? t = Type.GetType($"DataBrowser.Flow.Steps.{type}");
                    if (t != null)
                    {
                        if (Activator.CreateInstance(t) is Step newStep)
                        {
                            newStep.Definition = definition;
                            newStep.Load(step);
                            steps.Add(newStep);
                        }
                    }
                }
            }
        }

        private static string? GetAttribute(XElement element, string attribute)
        {
            return element.Attribute(attribute)?.Value;
        }

        /// <summary>
        /// Constants are copied into every task's parameters by Start.
        /// </summary>
        public ParameterCollection Consts { get; } = new ParameterCollection();
        public List<string> NeedParams { get; } = new List<string>();
        public List<string> NeedCookies { get; } = new List<string>();
        public List<Step> Steps { get; } = new List<Step>();
        public List<Step> EndSteps { get;} = new List<Step>();

        public string SourceFile { get; set; }

        /// <summary>
        /// Constants go in first and caller parameters second, so the caller wins on the same key.
        /// Example: Consts {a:1, b:2} plus parameters {b:9} gives a=1, b=9. Registering the task
        /// cancels any task already running on this webview.
        /// </summary>
        public CrawlTask Start(ThreadCoreWebView2 webview, List<Parameter> parameters, string taskId)
        {
            Dictionary<string, string> newParameters = new Dictionary<string, string>();
            foreach (var param in Consts)
            {
                newParameters[param.Key] = param.Value;
            }
            foreach (var param in parameters)
            {
                newParameters[param.Key] = param.Value;
            }
            CrawlTask task = new CrawlTask(webview, newParameters.Select(t => new Parameter()
            {
                Key = t.Key,
                Value = t.Value,
            }).ToList(), this, taskId);
            Engine.Instance.SetExecutingTask(task);
            return task;
        }

        /// <summary>
        /// Standalone variant with no webview. WindowName must be set before SetExecutingTask,
        /// because Engine keys standalone tasks by that name.
        /// </summary>
        public CrawlTask Start(string windowName, string storeName, List<Parameter> parameters, string taskId)
        {
            Dictionary<string, string> newParameters = new Dictionary<string, string>();
            foreach (var param in Consts)
            {
                newParameters[param.Key] = param.Value;
            }
            foreach (var param in parameters)
            {
                newParameters[param.Key] = param.Value;
            }
            CrawlTask task = new CrawlTask(null, newParameters.Select(t => new Parameter()
            {
                Key = t.Key,
                Value = t.Value,
            }).ToList(), this, taskId);
            task.StoreName = storeName;
            task.WindowName = windowName;
            Engine.Instance.SetExecutingTask(task);
            return task;
        }
    }

    public class WebRequest
    {
        public string Uri { get; set; }
        public string Method { get; set; }
        public byte[]? Content { get; set; }
        public List<KeyValuePair<string, string>> Headers { get; set; }
    }

    public class WebResponse
    {
        public byte[]? Content { get; set; }
        public List<KeyValuePair<string, string>> Headers { get; set; }
        public int StatusCode { get; set; }
        public string? ReasonPhrase { get; set; }


        /// <summary>
        /// A null Content becomes an empty stream. The response is created inside webView.Run with
        /// an empty header string, and then each header is appended one by one. Headers must not be
        /// null, or the loop throws.
        /// </summary>
        internal Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse? ToCoreResponse(ThreadCoreWebView2 webView)
        {
            MemoryStream stream = this.Content == null ? new MemoryStream() : new MemoryStream(this.Content);
            var webResponse = webView.Run(t => t.Environment.CreateWebResourceResponse(stream, this.StatusCode, this.ReasonPhrase, ""));

            foreach (var header in Headers)
            {
                ServerLogUtility.Run(() => webResponse.Headers.AppendHeader(header.Key, header.Value));
            }
            return webResponse;
        }
    }

    public class RequestResponse
    {
        public WebRequest Request { get; set; }
        public WebResponse Response { get; set; }
    }
}
