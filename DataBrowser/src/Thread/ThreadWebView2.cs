/*
 * Lets code on any thread use a WPF WebView2 by sending the work to the control's Dispatcher.
 * ThreadWebView2 holds the control and compares by it, and its constructor and CoreWebView2 reach
 * the control through the extension methods. Run blocks with Dispatcher.Invoke. RunAsync uses
 * BeginInvoke plus a TaskCompletionSource, so the caller waits for the whole asynchronous action.
 * Each of them returns early when no control is held, wraps the call in a RunLogWriter built from
 * the caller's file, line and member, swallows ObjectDisposedException, and logs other failures
 * before passing them on.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DataBrowser.Thread
{
    /// <summary>
    /// 用来指定WPF WebView2使用的线程
    /// </summary>
    public class ThreadWebView2
    {
        /// <summary>
        /// Microsoft.Web.WebView2.Wpf.WebView2对象
        /// </summary>
        internal WebView2 m_WebView = null;
        /// <summary>
        /// 保持指针不被回收
        /// </summary>
        internal CoreWebView2 m_PointerOnly = null;
        #region Equality
        /// <summary>
        /// Determine whether the specified object is equal to the current object. 
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Two wrappers are equal when they wrap the same control as judged by WebView2.Equals.
            // GetHashCode uses the same control, so equal wrappers hash alike in dictionaries and
            // sets.
            var other = obj as ThreadWebView2;
            if (other == null)
            {
                return false;
            }
            return this.m_WebView.Equals(other.m_WebView);
        }
        /// <summary>
        /// Returns the hash code for this instance. 
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return m_WebView.GetHashCode();
        }
        /// <summary>
        /// ==
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        public static bool operator ==(ThreadWebView2 left, ThreadWebView2 right)
        {
            // Casting to object keeps these null tests from calling this operator again, which
            // would recurse without end. Two nulls are equal; one null and one wrapper are not.
            if ((object)left == null && (object)right == null)
            {
                return true;
            }

            if ((object)left == null || (object)right == null)
            {
                return false;
            }
            return left.Equals(right);
        }
        /// <summary>
        /// !=
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns></returns>
        public static bool operator !=(ThreadWebView2 left, ThreadWebView2 right)
        {
            return !(left == right);
        }
        #endregion
        /// <summary>
        /// 创建ThreadWebView2
        /// </summary>
        /// <param name="webView">Microsoft.Web.WebView2.Wpf.WebView2</param>
        public ThreadWebView2(WebView2 webView)
        {
            // The field must be set before Run is called, because Run returns default while
            // m_WebView is null. Reading CoreWebView2 through Run makes the access happen on the
            // dispatcher thread.
            this.m_WebView = webView;
            //添加一个CoreWebView2防止被回收
            this.m_PointerOnly = this.Run(t => t.CoreWebView2);
        }
        /// <summary>
        /// 获取ThreadCoreWebView2
        /// </summary>
        /// <exception cref="Exception"></exception>
        public ThreadCoreWebView2? CoreWebView2
        {
            get
            {
                // Returns null when there is no control, and also when creating ThreadCoreWebView2
                // throws, because the inner catch turns any exception into null. The control's
                // dispatcher is passed along with the core object.
                if (this.m_WebView == null) return null;
                return this.Run(t =>
                {
                    try
                    {
                        return new ThreadCoreWebView2(t.CoreWebView2, t.Dispatcher);
                    }
                    catch
                    {
                        return null;
                    }
                });
            }
        }
    }
    /// <summary>
    /// Microsoft.Web.WebView2.Wpf.WebView2的扩展方法类
    /// </summary>
    public static class ThreadWebView2Extensions
    {
        /// <summary>
        /// 在wpf WebView2运行线程执行方法（除WebView2.CoreWebView2属性访问外，其余操作都需要通过此方式才可以执行）
        /// </summary>
        /// <param name="self"></param>
        /// <param name="action"></param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="Exception"></exception>
        public static void Run(this ThreadWebView2 self, Action<WebView2> action, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0,
            [CallerMemberName] string memberName = "")
        {
            // Dispatcher.Invoke blocks the calling thread until the action has run on the
            // control's thread, and runs it directly when already on that thread. Any exception
            // other than ObjectDisposedException is logged and rethrown, and Invoke passes it back
            // to the caller.
            if (self.m_WebView == null) return;
            using var writer = new RunLogWriter("Run", sourceFilePath, sourceLineNumber, memberName);
            self.m_WebView.Dispatcher.Invoke(() =>
            {
                try
                {
                    action(self.m_WebView);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warn($"ThreadWebView2 Run exception {ex}");
                    throw;
                }
            });
        }
        /// <summary>
        /// 在wpf WebView2运行线程执行方法（除WebView2.CoreWebView2属性访问外，其余操作都需要通过此方式才可以执行）
        /// </summary>
        /// <param name="self"></param>
        /// <param name="action"></param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="Exception"></exception>
        public static T? Run<T>(this ThreadWebView2 self, Func<WebView2, T> action, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0,
            [CallerMemberName] string memberName = "")
        {
            // result is captured by the lambda and assigned on the dispatcher thread; Invoke has
            // returned by the time it is read. It stays default when there is no control or the
            // action hits ObjectDisposedException.
            T? result = default(T);
            if (self.m_WebView == null) return result;
            using var writer = new RunLogWriter("Run", sourceFilePath, sourceLineNumber, memberName);
            self.m_WebView.Dispatcher.Invoke(() =>
            {
                try
                {
                    result = action(self.m_WebView);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warn($"ThreadWebView2 Run exception {ex}");
                    throw;
                }
            });
            return result;
        }
        /// <summary>
        /// 在wpf WebView2运行线程执行方法（除WebView2.CoreWebView2属性访问外，其余操作都需要通过此方式才可以执行）
        /// </summary>
        /// <param name="self"></param>
        /// <param name="action"></param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="Exception"></exception>
        public static async Task<T?> RunAsync<T>(this ThreadWebView2 self, Func<WebView2, Task<T>> action, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0,
            [CallerMemberName] string memberName = "")
        {
            T? result = default;
            if (self.m_WebView == null) return result;
            using var writer = new RunLogWriter("RunAsync", sourceFilePath, sourceLineNumber, memberName);
            // Awaiting the BeginInvoke operation does not wait for the action awaited inside the
            // asynchronous lambda, so source is what signals completion. SetResult runs on
            // success, and also after an ObjectDisposedException, which leaves result at default.
            var source = new TaskCompletionSource();
            await self.m_WebView.Dispatcher.BeginInvoke(async () =>
            {
                try
                {
                    result = await action(self.m_WebView);
                }
                catch (ObjectDisposedException)
                {

                }
                catch (Exception ex)
                {
                    Log.Warn($"ThreadWebView2 RunAsync exception {ex}");
                    // The fault reaches the awaiting caller; SetResult below is skipped.
                    source.SetException(ex);
                    return;
                }
                source.SetResult();
            });
            // Resumes only once source completes, and rethrows any exception set through
            // SetException.
            await source.Task;
            return result;
        }
        /// <summary>
        /// 在wpf WebView2运行线程执行方法（除WebView2.CoreWebView2属性访问外，其余操作都需要通过此方式才可以执行）
        /// </summary>
        /// <param name="self"></param>
        /// <param name="action"></param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="Exception"></exception>
        public static async Task RunAsync(this ThreadWebView2 self, Func<WebView2, Task> action, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0,
            [CallerMemberName] string memberName = "")
        {
            if (self.m_WebView == null) return;
            using var writer = new RunLogWriter("RunAsync", sourceFilePath, sourceLineNumber, memberName);
            // Uses the same completion scheme as RunAsync<T>, without a result: the caller's await
            // ends only when the action's task has finished or failed.
            var source = new TaskCompletionSource();
            await self.m_WebView.Dispatcher.BeginInvoke(async () =>
            { 
                try
                {
                    await action(self.m_WebView);
                }
                catch (ObjectDisposedException)
                {

                }
                catch (Exception ex)
                {
                    Log.Warn($"ThreadWebView2 Run exception {ex}");
                    // Without this call the awaiting caller would never resume, because the return
                    // skips SetResult below.
                    source.SetException(ex);
                    return;
                }
                source.SetResult();
            });
            await source.Task;
        }
    }
}
