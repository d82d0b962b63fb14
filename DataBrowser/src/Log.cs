/*
 * Wraps one NLog logger in static level methods, each of which checks its enabled flag and then
 * writes under a lock on that logger. The static constructor loads the configuration and hooks
 * unhandled exceptions for the whole app domain. That handler logs the exception and may post a
 * crash report to the configured server. On a terminating exception it relaunches the executable
 * through a temporary batch file and then kills the current process.
 */
using DataCommon;
using Newtonsoft.Json.Linq;
using NLog;
using Wellalia.Utility;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Path = System.IO.Path;

namespace DataBrowser
{
    /// <summary>
    /// Log工程用于对程序中的信息做记录，方便开发人员和用户对程序运行过程中出现的问题进行及时的定位和排查。
    /// </summary>
    public sealed class Log
    {
        static readonly NLog.Logger Logger;
        /// <summary>
        /// Public and writable, so both Fatal overloads follow whatever value is stored here rather
        /// than the logger's current setting.
        /// </summary>
        public static bool IsFatalEnabled;
        /// <summary>
        /// The configuration is loaded from nlog.config next to the executable when the class is
        /// first touched, and from then on the unhandled-exception handler is in place.
        /// IsFatalEnabled is read once that configuration is applied.
        /// </summary>
        static Log()
        {
            Logger = NLog.LogManager.GetLogger("EipLog");
            var configFile = Path.Combine(
                Path.GetDirectoryName(Wellalia.Utility.Path.GetExePath()) ?? string.Empty, "nlog.config");
            Console.WriteLine("try read log config from:{0}", configFile);
            NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(configFile);
            IsFatalEnabled = Logger.IsFatalEnabled;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
        }

        /// <summary>
        /// Steps run in order: log, report, then restart. The log entries are written even if the
        /// upload or the restart fails.
        /// </summary>
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Error("Unhandled Exception {0}", e.ExceptionObject);
            if (e.IsTerminating)
                Logger.Fatal("Application exit because Unhandled Exception");

            // ExceptionObject need not be an Exception, so ex may be null, and the message, stack
            // and inner-exception fields are then null.
            var ex = e.ExceptionObject as Exception;

            UploadCrashLogRequest uploadRequest = new UploadCrashLogRequest()
            {
                ClientId = Config.ClientConfig.Instance.ClientId,
                Version = Config.ClientConfig.Instance.CommonConfig.Version,
                Exit = e.IsTerminating,
                Message = ex?.Message,
                StackTrace = ex?.StackTrace,
                InnerException = ex?.InnerException?.ToString(),
            };

            // The report is sent only when SubmitUrl contains ".app"; otherwise the handler goes
            // straight to the restart check.
            if (Config.ClientConfig.Instance.CommonConfig.SubmitUrl.Contains(".app"))
            {
                try
                {
                    string url =
                        Config.ClientConfig.Instance.CommonConfig.SubmitUrl + "/Device/UploadCrashLog";

                    Error("Uploading UnhandledException to server");

                    // The POST blocks the handler until the server replies. A non-success status
                    // throws, and so does reading Code when the reply deserializes to null; the
                    // catch below only logs either case.
                    using (WebClient webClient = new WebClient())
                    {
                        // 设置请求头部，这里我们发送一个JSON请求
                        webClient.Headers.Add("Content-Type", "application/json");

                        // 发送POST请求，并获取响应
                        string json = JsonSerializer.Serialize(uploadRequest);
                        byte[] data = Encoding.UTF8.GetBytes(json);
                        byte[] response = webClient.UploadData(url, data);

                        // 将响应转换为字符串
                        json = Encoding.UTF8.GetString(response);

                        var result = JsonSerializer.Deserialize<BaseResponse>(json);

                        Error($"Uploadded UnhandledException to server: {result.Code}, {result.Message}");
                    }
                }
                catch (Exception ex2)
                {
                    Error("Uploadded UnhandledException to server exception: " + ex2.Message);
                }
            }

            // Only a terminating exception triggers a restart; otherwise the process keeps running
            // after the report.
            if (e.IsTerminating)
            {
                Restart();
            }
        }

        /// <summary>
        /// Writes a two-line batch file to the temp folder, overwriting any earlier one with the
        /// same name, and runs it hidden. It then kills this process at once, so no finally blocks
        /// or other cleanup run.
        /// </summary>
        public static void Restart()
        {
            Error("Restarting process");
            var exePath = Wellalia.Utility.Path.GetExePath();
            // Example: for C:\App\DataBrowser.exe the script is cd /d "C:\App" followed by start
            // "" "C:\App\DataBrowser.exe". The /d switch also changes drive, and the empty quoted
            // title keeps start from treating the quoted path as a window title.
            string command = $"cd /d \"{Path.GetDirectoryName(exePath)}\"\r\nstart \"\" \"{exePath}\"";
            string tempBatchFile = Path.Combine(Path.GetTempPath(), "RestartDataBrowser.bat");
            File.WriteAllText(tempBatchFile, command, Encoding.GetEncoding("GB18030"));

            ProcessStartInfo psi = new ProcessStartInfo(tempBatchFile);
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // The batch process is not waited for; its handle is released at once, so the new
            // instance may start while this one is still shutting down.
            Process.Start(psi)?.Dispose();

            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// These ask the logger on every call, so they follow the configuration currently applied
        /// to it.
        /// </summary>
        public static bool IsWarnEnabled { get { return Logger.IsWarnEnabled; } }
        public static bool IsDebugEnabled { get { return Logger.IsDebugEnabled; } }
        public static bool IsTraceEnabled { get { return Logger.IsTraceEnabled; } }
        public static bool IsInfoEnabled { get { return Logger.IsInfoEnabled; } }
        public static bool IsErrorEnabled { get { return Logger.IsErrorEnabled; } }
        public static void Trace(string message)
        {
            if (IsTraceEnabled)
            {
                // Every level method locks the same logger instance, so writes from different
                // threads go through one at a time.
                lock (Logger)
                    Logger.Trace(message);
            }
        }
        public static void Debug(string message)
        {
            if (IsDebugEnabled)
            {
                lock (Logger)
                    Logger.Debug(message);
            }
        }
        /// <summary>
        /// The format overloads hand format and args straight to NLog. The string overloads take a
        /// message that is already built, so the caller pays for building it even when the level is
        /// off.
        /// </summary>
        public static void Debug(string format, params object[] args)
        {
            if (IsDebugEnabled)
            {
                lock (Logger)
                    Logger.Debug(format, args);
            }
        }
        public static void Info(string message)
        {
            if (IsInfoEnabled)
            {
                lock (Logger)
                    Logger.Info(message);
            }
        }
        public static void Info(string format, params object[] args)
        {
            if (IsInfoEnabled)
            {
                lock (Logger)
                    Logger.Info(format, args);
            }
        }
        public static void Warn(string message)
        {
            if (IsWarnEnabled)
            {
                lock (Logger)
                    Logger.Warn(message);
            }
        }
        public static void Warn(string format, params object[] args)
        {
            if (IsWarnEnabled)
            {
                lock (Logger)
                    Logger.Warn(format, args);
            }
        }
        public static void Error(string message)
        {
            if (IsErrorEnabled)
            {
                lock (Logger)
                    Logger.Error(message);
            }
        }
        public static void Error(string format, params object[] args)
        {
            if (IsErrorEnabled)
            {
                lock (Logger)
                    Logger.Error(format, args);
            }
        }
        /// <summary>
        /// Checks the stored IsFatalEnabled field instead of the logger, unlike the other levels.
        /// </summary>
        public static void Fatal(string message)
        {
            if (IsFatalEnabled)
            {
                lock (Logger)
                    Logger.Fatal(message);
            }
        }
        public static void Fatal(string format, params object[] args)
        {
            if (IsFatalEnabled)
            {
                lock (Logger)
                    Logger.Fatal(format, args);
            }
        }
    }
}
