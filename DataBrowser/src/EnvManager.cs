/*
 * Creates and caches WebView2 environments keyed by window name, and decides where browser user
 * data is stored on disk. A process-wide singleton looks for an optional fixed-version runtime
 * folder beside the executable when it is constructed. GetEnv lazily builds one
 * CoreWebView2Environment that every window name shares, wraps it in a per-name EnvInfo, and
 * WindowClosed later drops that entry. GetSavePath picks the user-data folder and writes its
 * choice back to the cache directory in the shared client configuration. The extension method
 * attaches a ThreadWebView2 to an EnvInfo, using the store name as the profile, so windows keep
 * separate profiles within one environment.
 */
using Microsoft.Web.WebView2.Core;
using Wellalia.Utility;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataBrowser.Config;
using DataBrowser.Thread;
using Path = System.IO.Path;

namespace DataBrowser
{
    public class EnvManager
    {
        /// <summary>
        /// Null means no bundled runtime folder exists, so CreateAsync falls back to the installed
        /// WebView2 runtime.
        /// </summary>
        string m_RuntimePath;
        /// <summary>
        /// Created on the first GetEnv that reaches creation and reused for every later window
        /// name, so the proxy options and user-data folder chosen then apply to all windows.
        /// </summary>
        private CoreWebView2Environment m_Env;
        public static EnvManager Instance { get; } = new EnvManager();

        /// <summary>
        /// Entries are added by GetEnv and removed by WindowClosed; asking again for a name already
        /// present returns the cached entry.
        /// </summary>
        ConcurrentDictionary<string, EnvInfo> m_NamedEnvs = new();

        public const string DefaultStoreName = "WebStore";

        private EnvManager()
        {
            var exepath = Wellalia.Utility.Path.GetExePath();
            exepath = System.IO.Path.GetDirectoryName(exepath);
            // Example: with the executable in C:\App, the runtime is expected at
            // C:\App\Microsoft.WebView2.FixedVersionRuntime.
            m_RuntimePath = System.IO.Path.Combine(exepath, "Microsoft.WebView2.FixedVersionRuntime");
            if(!Directory.Exists(m_RuntimePath))
            {
                m_RuntimePath = null;
            }
        }

        /// <summary>
        /// A configured CacheDir wins outright. Otherwise the folder from GetCalcSaveDir is kept if
        /// it lies on the fixed, ready drive with the most free space; if not, a DataBrowser\Store
        /// folder at that drive's root is tried. The accepted folder is written to CacheDir, so
        /// later calls take the first branch. A null storeName yields the folder itself.
        /// </summary>
        internal string GetSavePath(string storeName)
        {
            if (!string.IsNullOrEmpty(ClientConfig.Instance.CommonConfig.CacheDir))
            {
                return Path.Combine(ClientConfig.Instance.CommonConfig.CacheDir, storeName ?? "");
            }
            var saveDir = GetCalcSaveDir();
            var savepath = Path.Combine(saveDir, storeName ?? "");
            var drive = DriveInfo.GetDrives()              //获取机器驱动器，返回值是一个集合
                .Where(t => t.DriveType == DriveType.Fixed && t.IsReady)       //可读 && 磁盘类型是固定磁盘
               .OrderByDescending(t => t.AvailableFreeSpace)      //数据以‘磁盘可用大小’进行排序
                              .FirstOrDefault();


            // When no fixed, ready drive is found, the computed path is returned and the
            // configuration is left alone.
            if (drive != null)
            {
                var rootDir = drive.RootDirectory.FullName;
                // Example: savepath D:\App\WebStore matches when D:\ has the most free space, so
                // the app folder is kept; a path on any other drive falls through to the
                // drive-root folder.
                if (savepath.StartsWith(rootDir))
                {
                    ClientConfig.Instance.CommonConfig.CacheDir = saveDir;
                    return savepath;
                }

                saveDir = Path.Combine(rootDir, "DataBrowser", "Store");
                try
                {
                    // An existing folder is probed by creating a temp file that is deleted on
                    // close, so an unwritable folder throws before CacheDir is changed.
                    if (!Directory.Exists(saveDir))
                    {
                        Directory.CreateDirectory(saveDir);
                    }
                    else
                    {
                        using var f = File.Create(Path.Combine(saveDir, "tempfile.tmp"), 1, FileOptions.DeleteOnClose);
                    }

                    savepath = Path.Combine(saveDir, storeName ?? "");
                    ClientConfig.Instance.CommonConfig.CacheDir = saveDir;
                }
                catch (Exception)
                {
                }
            }
            
            // If creating or probing the root folder failed, this is still the
            // GetCalcSaveDir-based path and CacheDir stays unset.
            return savepath;
        }

        /// <summary>
        /// Returns the roaming AppData DataBrowser\Store folder when SaveToAppFolder is enabled,
        /// otherwise the executable's own folder.
        /// </summary>
        internal static string GetCalcSaveDir()
        {
            string saveDir = string.Empty;
            if (ClientConfig.Instance.IsFunctionEnabled(Function.SaveToAppFolder))
            {
                saveDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                saveDir = Path.Combine(saveDir, "DataBrowser", "Store");
            }
            else
            {
                saveDir = Path.GetDirectoryName(Wellalia.Utility.Path.GetExePath());
            }

            return saveDir;
        }

        /// <summary>
        /// Only the window's EnvInfo is forgotten; m_Env stays. A null or empty name is ignored, so
        /// an entry stored under the default store name goes only when that name is passed
        /// explicitly.
        /// </summary>
        public async Task WindowClosed(string windowName)
        {
            if (string.IsNullOrEmpty(windowName))
            {
                return;
            }

            m_NamedEnvs.TryRemove(windowName, out _);
        }

        /// <summary>
        /// A null or empty name maps to the default store. When RunAsync returns false, a message
        /// box is shown and env holds whatever the lambda managed to assign, null if the
        /// environment was never wrapped.
        /// </summary>
        public async Task<EnvInfo> GetEnv(string windowName = null)
        {
            if (string.IsNullOrEmpty(windowName))
            {
                windowName = DefaultStoreName;
            }

            if (m_NamedEnvs.TryGetValue(windowName, out var env))
            {
                return env;
            }

            CoreWebView2EnvironmentOptions options = null;
            // Example: with UseProxy on and a ProxyAddress of host:8080, the browser gets
            // --proxy-server=host:8080.
            if (ClientConfig.Instance.CommonConfig.UseProxy && !string.IsNullOrEmpty(ClientConfig.Instance.CommonConfig.ProxyAddress))
            {
                options = new CoreWebView2EnvironmentOptions();
                options.AdditionalBrowserArguments = "--proxy-server=" + ClientConfig.Instance.CommonConfig.ProxyAddress;
            }

            if (
                !await ServerLogUtility.RunAsync(async () =>
                {
                    // ??= builds the environment only once, with the default store's folder as
                    // user data; options built on later calls are not used.
                    m_Env ??= await  CoreWebView2Environment.CreateAsync(m_RuntimePath,
                        GetSavePath(DefaultStoreName), options);

                    env = new EnvInfo(windowName, m_Env);
                    m_NamedEnvs[windowName] = env;
                    Log.Info($"window [{windowName}] chrominum version: " + m_Env.BrowserVersionString);
                })
            )
            {
                System.Windows.MessageBox.Show("浏览器运行环境异常，请联系客服人员");
            }

            return env;
        }
    }

    public static class EnvManagerExtensions
    {
        /// <summary>
        /// Initialization runs through the view's RunAsync, and the store name becomes the profile
        /// name, so each EnvInfo name has its own profile data. A null env returns without
        /// initializing.
        /// </summary>
        public static async Task EnsureCoreWebView2Async(this ThreadWebView2 webView, EnvInfo env)
        {
            if (env == null)
            {
                return;
            }
            var options = env.Env.CreateCoreWebView2ControllerOptions();
            options.ProfileName = env.StoreName;
            await webView.RunAsync(async t => await t.EnsureCoreWebView2Async(env.Env,options));
        }
    }
}
