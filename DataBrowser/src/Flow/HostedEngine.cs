/*
 * A COM-visible object bound to one webview. Its methods reach the task engine, cookies, files
 * under FileDownload, task windows and status queries. Most methods call CheckDomain first, which
 * throws unless the webview's current URL is allowed. Task-related calls find this webview's
 * CrawlTask through Engine on every call, so they return false or an empty string when nothing is
 * running. StartTask opens or reuses a named window, runs a definition in it, and returns the
 * task's result text, or failure text with the exception.
 */
using DataBrowser.Config;
using DataBrowser.Data;
using DataBrowser.Flow.Steps;
using DataBrowser.Hardware.Ukey;
using DataBrowser.Invoice;
using DataBrowser.Thread;
using DataCommon;
using InvoiceVerify.Models;
using NLog;
using System.Collections.Concurrent;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;

namespace DataBrowser.Flow
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class HostedEngine
    {
        /// <summary>
        /// Every access to the webview goes through its Run method.
        /// </summary>
        ThreadCoreWebView2 m_WebView;
        public HostedEngine(ThreadCoreWebView2 webView)
        {
            m_WebView = webView;
        }

        /// <summary>
        /// Writes to this object's own store, not to the running task's parameters, which SetParam
        /// handles.
        /// </summary>
        public void SetParameter(string name, string value)
        {
            CheckDomain();
            m_Parameters[name] = value;
        }

        public string GetParameter(string name)
        {
            CheckDomain();
            if (m_Parameters.TryGetValue(name, out var value) && value != null)
            {
                return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// With no webview, the URL stays empty and IsAllowedDomain decides on the empty string.
        /// </summary>
        private void CheckDomain()
        {
            string url = string.Empty;
            if (m_WebView != null)
            {
               url = m_WebView.Run(t => t.Source);
            }

            if (!ClientConfig.Instance.IsAllowedDomain(url))
            {
                throw new Exception("当前域名不在允许的域名列表中");
            }
        }

        /// <summary>
        /// Concurrent so that calls from different threads can read and write it together.
        /// </summary>
        ConcurrentDictionary<string, string> m_Parameters = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Completes the current Javascript step of the task running in this webview, if there is
        /// one.
        /// </summary>
        public void FinishStep(bool result, string output)
        {
            CheckDomain();            
            Engine.Instance.FinishStep(m_WebView, result, output);
        }

        /// <summary>
        /// Returns false when no task is registered for this webview, so the value is dropped.
        /// </summary>
        public bool SetParam(string name, string value, bool writeLog=true)
        {
            CheckDomain();            
            CrawlTask? task = Engine.Instance.GetExecutingTask(m_WebView);
            if (task == null)
            {
                return false;
            }
            task.SetParam(name, value, writeLog);
            return true;
        }

        public string GetParam(string name, string param=null)
        {
            CheckDomain();
            CrawlTask? task = Engine.Instance.GetExecutingTask(m_WebView);
            if (task == null)
            {
                return string.Empty;
            }
            return task.GetParam(name, param);
        }

        /// <summary>
        /// Performs no domain check before opening the developer tools.
        /// </summary>
        public void Debug()
        {
            m_WebView.Run(t => t.OpenDevToolsWindow());
        }

        /// <summary>
        /// document.cookie of the page, read from the shared store of this webview's profile.
        /// </summary>
        public string DocumentGetCookie()
        {
            // The profile name selects the cookie store, and the current page URL scopes the
            // result.
            return CookieManager.Instance.DocumentGetCookie(m_WebView.Run(t => t.Profile.ProfileName), new Uri(m_WebView.Run(t => t.Source)));
        }

        /// <summary>
        /// A document.cookie assignment; a change of the shared store is uploaded.
        /// </summary>
        public void DocumentSetCookie(string value)
        {
            var userName = m_WebView.Run(t => t.Profile.ProfileName);
            // A snapshot is taken before the change so that CompareCookies can diff the old
            // cookies against the new ones. The returned task is not awaited.
            var oldCookies = HttpManager.GetCookieContainer(userName).GetAllCookies();
            CookieManager.Instance.DocumentSetCookie(userName, new Uri(m_WebView.Run(t => t.Source)), value);
            _ = CookieManager.Instance.CompareCookies(oldCookies, userName, ClientConfig.Instance.ClientId, true);
        }

        public async Task Delay(int ms)
        {
            await Task.Delay(ms);
        }

        public async Task DeleteCookies(string url)
        {
            CheckDomain();
            // Reads every cookie for the URL and then deletes each one by name and URL, with one
            // Run call per cookie.
            var cookies = await m_WebView.Run(t => t.CookieManager.GetCookiesAsync(url));

            foreach (var cookie in cookies)
            {
                m_WebView.Run(t =>
                {
                    t.CookieManager.DeleteCookies(cookie.Name, url);
                });
            }
        }

        public bool SaveResponse(string file, string content)
        {
            CheckDomain();
            // Blocks until Engine.SaveResponse finishes. It returns false when no task is running
            // in this webview.
            return Engine.Instance.SaveResponse(m_WebView, file, content).Result;            
        }

        public bool SaveBase64(string file, string base64)
        {
            CheckDomain();
            try
            {
                {
                    file = GetDownloadPath(file);
                    string folder = Path.GetDirectoryName(file);
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    // Bad base64 throws FormatException, which the catch below turns into false.
                    File.WriteAllBytes(file, Convert.FromBase64String(base64));
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warn("SaveText exception: {0}", e);
                return false;
            }
        }
        
        public bool SaveText(string file, string content)
        {
            CheckDomain();
            try
            {
                {
                    file = GetDownloadPath(file);
                    string folder = Path.GetDirectoryName(file);
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    // Overwrites any existing file at the same path.
                    File.WriteAllText(file, content);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warn("SaveText exception: {0}", e);
                return false;
            }
        }

        public bool FileExists(string file)
        {
            CheckDomain();
            try
            {
                {
                    file = GetDownloadPath(file);
                    // A path outside the download folder throws inside GetDownloadPath and ends up
                    // as false.
                    return File.Exists(file);
                }
            }
            catch (Exception e)
            {
                Log.Warn("FileExists exception: {0}", e);
                return false;
            }
        }

        public void LoginBrowser(string url, string businessType, string enterpriseId, int capacity)
        {
            CheckDomain();            
            SignalRManager.Instance.Login(url, businessType, enterpriseId,capacity);
        }

        public bool SignalConnected() 
        {
            return SignalRManager.Instance.IsConnected();
        }

        /// <summary>
        /// Takes a JSON StartLocalTaskRequest. An unknown DefinitionId returns the empty string,
        /// and any exception returns failure text with the exception.
        /// </summary>
        public async Task<string> StartTask(string str)
        {
            CheckDomain();
            try
            {
                string result = string.Empty;                
                StartLocalTaskRequest request = JsonSerializer.Deserialize<StartLocalTaskRequest>(str);
                if(string.IsNullOrEmpty(request.TaskId))
                {
                    // A blank TaskId or WindowName gets a fresh GUID, so a request without
                    // WindowName always opens a new window.
                    request.TaskId = Guid.NewGuid().ToString("N");
                }
                if (string.IsNullOrEmpty(request.WindowName))
                {
                    request.WindowName = Guid.NewGuid().ToString("N");
                }
                {
                    var definition = AppConfig.Instance.Definitions.FirstOrDefault(d => d.Id == request.DefinitionId);
                    if (definition != null)
                    {
                        TaskCompletionSource<string> source = new TaskCompletionSource<string>();
                        List<Parameter> parameters = request.Parameters
                        .Select(p => new Parameter()
                        {
                            Key = p.Key,
                            Value = p.Value,
                        })
                        .ToList();
                        // If a window with this name exists it is reused; otherwise a hidden one
                        // is created through MainWindow.Instance.RunAsync.
                        MainWindow? window = DataManager.Instance.FindWindowByName(request.WindowName);
                        if (window == null)
                        {
                            return await MainWindow.Instance.RunAsync<MainWindow, string>(async t =>
                            {
                                window = new MainWindow()
                                {
                                    StandAlone = request.StandAlone,
                                    WindowName = request.WindowName,
                                    StoreName = request.StoreName,
                                    Visibility = System.Windows.Visibility.Hidden,
                                    ShowInTaskbar = false,
                                };
                                // Declared first so the lambda can unsubscribe itself, which stops
                                // later WebViewInited events from starting the task again.
                                EventHandler webInited = null;
                                webInited = async (s, e) =>
                                {
                                    window.WebViewInited -= webInited;

                                    if (request.Hide)
                                    {
                                        window.Hide();
                                    }
                                    else
                                    {
                                        window.ShowInTaskbar = true;

                                        // Steps the window right by its own width until it is
                                        // visible. Example: Left -800 with Width 800 takes one
                                        // step, to 0.
                                        while (window.Left + window.Width <= 0)
                                        {
                                            window.Left += window.Width;
                                        }

                                        window.Show();
                                    }

                                    try
                                    {
                                        result = await definition
                                        .Start(window.CurrentWebView.CoreWebView2, parameters, request.TaskId)
                                        .Execute();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Storing the exception makes the await on source.Task
                                        // rethrow it.
                                        source.TrySetException(ex);
                                        return;
                                    }
                                    if (result == null)
                                    {
                                        source.TrySetResult("");
                                    }
                                    else
                                    {
                                        source.TrySetResult(result);
                                    }
                                };

                                window.WebViewInited += webInited;

                                if (request.Hide)
                                {
                                    // Places the window so its right edge sits at the screen
                                    // origin (Left = -Width) before Show. The init handler then
                                    // hides it.
                                    while (window.Left + window.Width > 0)
                                    {
                                        window.Left = -window.Width;
                                    }
                                }
                                else
                                {
                                    window.SetWindowState(System.Windows.WindowState.Maximized);
                                }
                                window.Show();
                                // Completes only when the task finishes, not when the webview is
                                // initialized.
                                return await source.Task;
                            });
                        }

                        // For a reused window, the same show or hide logic runs through
                        // window.Run. The task then starts at once without waiting for
                        // WebViewInited, which relies on the window's webview already being set
                        // up.
                        window.Run(t =>
                        {
                            if (request.Hide)
                            {
                                window.Hide();
                            }
                            else
                            {
                                window.ShowInTaskbar = true;
                                while (window.Left + window.Width <= 0)
                                {
                                    window.Left += window.Width;
                                }
                                window.Show();
                            }
                        });

                        result = await definition
                        .Start(window.CurrentWebView.CoreWebView2, parameters, request.TaskId)
                        .Execute();
                        if (result == null)
                        {
                            return "";
                        }
                        return result;
                    }
                    return result;
                }
            }
            catch(Exception ex)
            {
                // Any failure, including bad JSON, is returned as text rather than thrown.
                return $"启动失败！{ex.ToString()}";
            }
        }

        public async Task<string> StartLocalTaskForSignalR(string str)
        {
            CheckDomain();
            try
            {
                StartLocalTaskRequest request = JsonSerializer.Deserialize<StartLocalTaskRequest>(str);
                // Passes the deserialized request straight through and returns its result text.
                return await SignalRManager.Instance.StartLocalTaskForSignalR(request);
            }
            catch (Exception ex)
            {
                return $"启动失败！{ex.ToString()}";
            }
        }

        public void CloseWindow(string windowName)
        {
            CheckDomain();
            var window = DataManager.Instance.FindWindowByName(windowName);
            if (window != null)
            {
                // Does nothing when no window has that name.
                window.Close();
            }
        }

        public async Task<bool> SaveFile(string filePath, string base64Content)
        {
            CheckDomain();
            try
            {
                {
                    // Works the same way as SaveBase64: the path is checked against FileDownload,
                    // and errors are logged and return false.
                    filePath = GetDownloadPath(filePath);
                    var folder = Path.GetDirectoryName(filePath);
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    File.WriteAllBytes(filePath, Convert.FromBase64String(base64Content));
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warn("SaveFile exception: {0}", e);
                return false;
            }
        }

        public async Task<string> ParseInvoice(string fpdm, string fphm, string kprq, string fplx, string kpje, string jym, string content)
        {
            CheckDomain();
            try
            {
                InvoiceHandler handler = new InvoiceHandler();
                // A kpje value that cannot be parsed is queried as 0.
                decimal.TryParse(kpje, out var price);
                var result = await handler.QueryInvoice(fpdm, fphm, kprq, fplx, price, jym, content);
                if(result != null)
                {
                    var status = result.ValidateCode;
                    {
                        // These codes, including the enum's default value, mark the result as
                        // successful. Any other code keeps IsSuccess as returned.
                        if (default(InvoiceValidateCode) == status
                            || InvoiceValidateCode.SameCodeAndNo == status
                            || InvoiceValidateCode.Success == status
                            || InvoiceValidateCode.PasswordError == status
                            || InvoiceValidateCode.NoData == status
                            || InvoiceValidateCode.Timeout == status
                            )
                        {
                            result.IsSuccess = true;
                        }

                    }
                    return Newtonsoft.Json.JsonConvert.SerializeObject(result);
                }
                // With no query result, a failed result echoes the inputs. Here decimal.Parse
                // throws on an unparsable kpje, and the catch then returns "{}".
                result = new InvoiceQueryResult()
                {
                    IsSuccess = false,
                };
                result.Invoice = new InvoiceQueryInfo()
                {
                    InvoiceCategory = fplx,
                    InvoiceCode = fpdm,
                    InvoiceDate = kprq,
                    InvoiceNumber = fphm,
                    TotalPrice = decimal.Parse(kpje),
                    InvoiceCheckCode = jym,
                };
                return Newtonsoft.Json.JsonConvert.SerializeObject(result);
            }
            catch(Exception ex)
            {
                Log.Warn("ParseInvoice exception: {0}", ex);
                return "{}";
            }
        }

        public async Task<int> GetUkeyStatus(string province, string userId)
        {
            CheckDomain();
            // The status enum is returned as its integer value.
            return (int)await StatusManager.Instance.CheckUKey(province, userId);
        }

        public async Task<string> GetUkeyId(string province, string userId)
        {
            CheckDomain();
            return await StatusManager.Instance.GetUKeyId(province, userId);
        }

        public void DeleteFile(string file)
        {
            CheckDomain();
            // All errors are swallowed, and a missing file is a no-op.
            try
            {
                string fullPath = GetDownloadPath(file);
                if (IsInDownloadFolder(fullPath) && File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
            }
            catch
            {

            }
        }

        private static string GetDownloadPath(string file)
        {
            // The path is resolved against the current working directory and rejected when it
            // falls outside FileDownload.
            string fullPath = Path.GetFullPath(@"FileDownload\" + file);
            if (!IsInDownloadFolder(fullPath))
            {
                throw new UnauthorizedAccessException("路径不在下载目录中");
            }
            return fullPath;
        }

        private static bool IsInDownloadFolder(string fullPath)
        {
            // The appended separator stops a sibling such as "FileDownloadX" from passing the
            // prefix test.
            string baseFolder = Path.GetFullPath("FileDownload").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<string> CheckLogin(string province, string userName)
        {
            CheckDomain();
            return await StatusManager.Instance.CheckLogin(province, userName);
        }
    }


}
