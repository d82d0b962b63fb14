/*
 * A step that runs a script in the task's WebView and then waits until something finishes the
 * step. Execute starts listening for network responses through DataManager, runs the optional
 * common script and the main script, and awaits a TaskCompletionSource stored on the task. Finish
 * completes that source; the timeout and cancellation callbacks here call it, and other code can
 * call it too because it is public. While listening, NeedResponse and Response let matching
 * network responses trigger further scripts configured per URL pattern. Load reads each script
 * either inline or from a file named relative to the definition, going through ConfigManager when
 * server config is on.
 */
using DataBrowser.Data;
using DataBrowser.Thread;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;

namespace DataBrowser.Flow.Steps;
public class Javascript : Step, ITaskBrowserEvents
{
    public string Expression {get; set;}
    public string Source { get; set;}
    public string CommonSource { get; set; }
    public string CommonExpression {get; set;}
    /// <summary>
    /// Milliseconds to wait for Finish before the StepTimeout handling runs; Load defaults it to
    /// 30000.
    /// </summary>
    public int TimeOut {get; set;}
    /// <summary>
    /// Each entry pairs a URL regex, which is itself an expression, with a script to run when a
    /// matching response arrives. Load fills this list.
    /// </summary>
    public List<Response> Responses { get; set; }
    
    public override async Task<ExecuteStep> Execute(CrawlTask task, CancellationToken cancel)
    {
        Log.Trace($"[{task.Id}, {task.Definition.Name}] Javascript准备执行");
        var js = task.HandleExpression(Expression);
        var exeResult = SuccessResult(task);
        // Listening starts before any script runs, and it is stopped by Finish or by the catch
        // block.
        DataManager.Instance.Listen(task.WebView, task);
        try
        {
            // When present, the common script is recorded through SaveScripts and executed before
            // the main script.
            if (!string.IsNullOrEmpty(CommonExpression))
            {
                var commonJs = task.HandleExpression(CommonExpression);
                DataManager.Instance.SaveScripts(task, task.WebView.Run(t => t.Source), @"Javascript公共执行", commonJs);
                await task.WebView.RunAsync(t => t.ExecuteScriptAsync(commonJs));
            }
            DataManager.Instance.SaveScripts(task, task.WebView.Run(t => t.Source), @"Javascript启动执行", js);
            // The step's result comes from this source, and the value returned by
            // ExecuteScriptAsync is discarded.
            var taskResult = new TaskCompletionSource<ExecuteStep>();
            // The timer is not tied to cancel, so it always fires after TimeOut. It does nothing
            // if the source has already completed.
            Task.Delay(TimeSpan.FromMilliseconds(TimeOut)).ContinueWith(t =>
            {
                // If nothing else has finished the step by then, Finish fails it with the
                // StepTimeout result expression, or with a message asking for StepTimeout to be
                // configured.
                if(!taskResult.Task.IsCompleted)
                {
                    if (task.Definition.ErrorHandler.StepTimeout is ErrorHandlerConfig cfg)
                    {
                        Finish(task, false, task.HandleExpression(cfg.Result));
                    }
                    else
                    {
                        Finish(task, false, @"请配置ErrorHandler的StepTimeout");
                    }
                }
            });
            // Finish reads the pending source from the task, so the source has to be stored before
            // the main script runs.
            task.TaskSource = taskResult;
            // Task cancellation completes the step with the TaskTimeout result or a message asking
            // for it to be configured; it is registered once TaskSource is set, so a task that is
            // already cancelled ends this step too.
            cancel.Register(() =>
            {
                if (task.Definition.ErrorHandler.TaskTimeout is ErrorHandlerConfig cfg)
                {
                    Finish(task, false, task.HandleExpression(cfg.Result));
                }
                else
                {
                    Finish(task, false, @"请配置ErrorHandler的TaskTimeout");
                }
            });
            // Starts the main script. The step does not end here; it waits below until Finish
            // completes the source.
            await task.WebView.RunAsync(t => t.ExecuteScriptAsync(js));
            Log.Trace($"[{task.Id}, {task.Definition.Name}] Javascript启动执行完成，url:{task.WebView.Run(t => t.Source)}");
            // The result is either success or an ErrCode 1 failure, depending on the flag passed
            // to Finish.
            return await taskResult.Task.ConfigureAwait(false);
        }
        catch (System.Exception e)
        {
            // An exception from SaveScripts or from running either script fails the step with
            // ErrCode -1 and stops listening.
            exeResult.ErrCode = -1;
            exeResult.ErrorMessage = $"{task.Id}-js执行出错:{e}";
            Log.Warn($"[{task.Id}] Javascript Execute exception {e},\njs:{js}", e);
            DataManager.Instance.StopListen(task.WebView, task);
            return exeResult;
        }
    }

    /// <summary>
    /// Tells the listener whether a request URL matches any configured response pattern. Each
    /// pattern is expanded as an expression and compiled as a regex on every call, and IsMatch
    /// matches anywhere in the URL unless the pattern is anchored.
    /// </summary>
    public bool NeedResponse(CrawlTask task, string requestUrl)
    {
        foreach (var r in Responses)
        {
            System.Text.RegularExpressions.Regex reg = new(task.HandleExpression(r.Url));
            if (reg.IsMatch(requestUrl))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Handles a matched response. Only the first matching entry runs, after the common script, and
    /// its optional header log uses this step's Definition name.
    /// </summary>
    public async Task Response(CrawlTask task, WebRequest request, WebResponse response)
    {
        Log.Debug($"[{task.Id}] {task.Definition.Name} Javascript Data Response: {request.Uri}");
        foreach (var r in Responses)
        {
            System.Text.RegularExpressions.Regex reg = new(task.HandleExpression(r.Url));
            if (reg.IsMatch(request.Uri))
            {
                Log.Debug($"[{task.Id}] {task.Definition.Name} Javascript Data Response match: {r.Url}");
                if(r.LogHeaders)
                {
                    foreach (var kv in response.Headers)
                    {
                        Log.Debug($"[{task.Id}] {Definition.Name} Response header: {kv.Key}: {kv.Value}");
                    }
                }
                if (!string.IsNullOrEmpty(CommonExpression))
                {
                    var commonJs = task.HandleExpression(CommonExpression);
                    DataManager.Instance.SaveScripts(task, request.Uri,  "Javascript数据应答公共执行", commonJs);
                    await task.WebView.RunAsync(t => t.ExecuteScriptAsync(commonJs));
                }
                // The per-response script comes from r.Expression, which Load sets either from an
                // OnData Source file or from the Response element's text.
                var js = task.HandleExpression(r.Expression);
                DataManager.Instance.SaveScripts(task, request.Uri, "Javascript数据应答执行", js);
                await task.WebView.RunAsync(t => t.ExecuteScriptAsync(js));
                Log.Trace($"[{task.Id}, {task.Definition.Name}] Javascript数据应答执行完成:\r\nurl:{request.Uri}");
                break;
            }
        }
    }

    /// <summary>
    /// Script, CommonScript and each Response's OnData may name a Source file. Its path is resolved
    /// against the folder of the definition's source file. With server config, that path is looked
    /// up in ConfigManager.Configs; otherwise the file is read from disk.
    /// </summary>
    public override void Load(System.Xml.Linq.XElement element)
    {
        base.Load(element);
        
        var script = element.Element("Script");
        if (script != null) 
        {
            Source = script.Attribute("Source")?.Value;
            if (!string.IsNullOrEmpty(Source))
            {
                if(Config.ClientConfig.Instance.CommonConfig.UseServerConfig)
                {
                    // Backslashes become forward slashes for the lookup key; for example,
                    // definition flows\a.xml with Source b.js gives the key flows/b.js.
                    var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Definition.SourceFile), Source).Replace("\\", "/");
                    Expression = ConfigManager.Configs[path];
                }
                else
                {
                    var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Definition.SourceFile), Source);
                    Expression = System.IO.File.ReadAllText(path);
                }
            }
            else
            {
                // Without a Source attribute, the element's own text is the script.
                Expression = script.Value;
            }
        }
        var commonScript = element.Element("CommonScript");
        if (commonScript != null) 
        {
            CommonSource = commonScript.Attribute("Source")?.Value;
            if (!string.IsNullOrEmpty(CommonSource))
            {
                if (Config.ClientConfig.Instance.CommonConfig.UseServerConfig)
                {
                    var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Definition.SourceFile), CommonSource).Replace("\\", "/");
                    CommonExpression = ConfigManager.Configs[path];
                }
                else
                {
                    var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Definition.SourceFile), CommonSource);
                    CommonExpression = System.IO.File.ReadAllText(path);
                }
            }
            else
            {
                CommonExpression = commonScript.Value;
            }
        }
        // TimeOut is an attribute, unlike the script elements; int.Parse throws on non-numeric
        // text.
        TimeOut = int.Parse(element.Attribute("TimeOut")?.Value ?? "30000");
        // The list is replaced on every Load, so it is never null after loading.
        Responses = new List<Response>();
        var responses = element.Element("Responses")?.Elements("Response");
        if (responses != null)
        {
            foreach (var resp in responses)
            {
                Response response = new()
                {
                    Url = resp.Attribute("Url")?.Value
                };
                var data = resp.Element("OnData");
                if(data != null)
                {
                    response.Source = data.Attribute("Source")?.Value;
                    // Only the exact text "true" turns header logging on.
                    response.LogHeaders = data.Attribute("LogHeaders")?.Value == "true";
                    if(!string.IsNullOrEmpty(response.Source))
                    {
                        if (Config.ClientConfig.Instance.CommonConfig.UseServerConfig)
                        {
                            var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Definition.SourceFile), response.Source).Replace("\\", "/");
                            response.Expression = ConfigManager.Configs[path];
                        }
                        else
                        {
                            var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Definition.SourceFile), response.Source);
                            response.Expression = System.IO.File.ReadAllText(path);
                        }
                    }
                    else
                    {
                        // Without a Source attribute, the script is the whole text content of the
                        // Response element, which includes OnData's text. A Response without an
                        // OnData element gets no Expression.
                        response.Expression = resp.Value;
                    }
                    
                }
                Responses.Add(response);
            }
        }
    }
    /// <summary>
    /// Ends the pending step. The text is first stored in the Output parameter, then listening
    /// stops, then the task's source, if still pending, completes with success or an ErrCode 1
    /// failure. Later calls still rewrite Output but leave the result unchanged.
    /// </summary>
    public void Finish(CrawlTask task, bool result, string str)
    {
        // Only exact matches are changed: True becomes true, but TRUE is kept as it is.
        if (str == "True") 
        {
            str = "true";
        }
        if (str == "False") 
        {
            str = "false";
        }
        // Output is itself resolved as an expression, so the parameter name can be computed at run
        // time.
        var output = task.HandleExpression(Output);
        task.SetParam(output, str, true);
        var taskResult = task.TaskSource;
        DataManager.Instance.StopListen(task.WebView, task);
        // With this check and TrySetResult, the first call to Finish, from the timer, from
        // cancellation or from elsewhere, decides the result.
        if (taskResult != null && !taskResult.Task.IsCompleted)
        {
            if (result)
            {
                taskResult.TrySetResult(SuccessResult(task));
            }
            else
            {
                ExecuteStep exeResult = new()
                {
                    ErrCode = 1,
                    ErrorMessage = "执行失败",
                    Step = this,
                    Task = task,
                };
                taskResult.TrySetResult(exeResult);
            }
        }
    }

    public override StepType Type=>StepType.Javascript;
}
