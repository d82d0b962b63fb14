/*
 * Pairs a CoreWebView2 with the Dispatcher through which it is accessed, and gives that pair the
 * same Run/RunAsync calling pattern as DispatcherExtensions. Wrappers compare and hash by the
 * wrapped CoreWebView2 alone, so two wrappers created separately around one core object are equal
 * and can serve as the same dictionary key. The extension methods marshal a delegate onto the
 * stored dispatcher and pass it the raw CoreWebView2. They swallow ObjectDisposedException and
 * InvalidOperationException, log and propagate any other exception, and record slow calls through
 * RunLogWriter.
 */
using System;
using DataBrowser.Data;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Windows.Threading;

namespace DataBrowser.Thread
{
    public class ThreadCoreWebView2
    {
        /// <summary>
        /// Never null, because the constructor rejects a null core object; this lets Equals and
        /// GetHashCode use it without a check.
        /// </summary>
        internal readonly CoreWebView2 m_CoreWebView2;
        /// <summary>
        /// Every extension method invokes on this dispatcher, and the core object is only handed to
        /// delegates running on it.
        /// </summary>
        internal readonly Dispatcher m_Dispatcher;

        /// <summary>
        /// Equality ignores the dispatcher and compares only the wrapped core objects; a null or
        /// non-wrapper argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ThreadCoreWebView2;
            if (other is null)
            {
                return false;
            }

            return m_CoreWebView2.Equals(other.m_CoreWebView2);
        }

        /// <summary>
        /// Nulls are handled before Equals is called: null == null is true, and a null on only one
        /// side is false, with no NullReferenceException.
        /// </summary>
        public static bool operator ==(ThreadCoreWebView2 left, ThreadCoreWebView2 right)
        {
            if(left is null && right is null)
            {
                return true;
            }

            if(left is null || right is null)
            {
                return false;
            }

            return left.Equals(right);
        }

        public static bool operator !=(ThreadCoreWebView2 left, ThreadCoreWebView2 right) => !(left == right);

        /// <summary>
        /// Hashes the same object that Equals compares, so equal wrappers always produce equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode() => m_CoreWebView2.GetHashCode();

        public ThreadCoreWebView2(CoreWebView2 coreWebView, Dispatcher dispatcher)
        {
            if (coreWebView == null)
            {
                throw new InvalidProgramException("coreWebView");
            }

            m_CoreWebView2 = coreWebView;
            m_Dispatcher = dispatcher;
        }
    }

    public static class ThreadCoreWebView2Extensions
    {
        /// <summary>
        /// Blocks until the action has run on the stored dispatcher, or returns immediately if self
        /// is null.
        /// </summary>
        public static void Run(this ThreadCoreWebView2 self, Action<CoreWebView2> action,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            if (self == null)
            {
                return;
            }

            // The forwarded caller-info parameters make the log line name the original call site
            // rather than this method.
            using var watcher = new RunLogWriter("Run", sourceFilePath, sourceLineNumber, memberName);
            self.m_Dispatcher.Invoke(() =>
            {
                try
                {
                    action(self.m_CoreWebView2);
                }
                catch (ObjectDisposedException)
                {

                }
                catch (System.InvalidOperationException)
                {

                }
                catch (Exception ex)
                {
                    Log.Warn($"ThreadCoreWebView2 Run exception {ex}");
                    throw;
                }
            });
        }

        public static T Run<T>(this ThreadCoreWebView2 self, Func<CoreWebView2, T> action,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            // Returned unchanged as default(T) when self is null or the action throws a swallowed
            // exception; callers cannot tell these cases from a real default result.
            var result = default(T);
            if (self == null)
            {
                return result;
            }

            using var writer = new RunLogWriter("Run", sourceFilePath, sourceLineNumber, memberName);
            self.m_Dispatcher.Invoke(() =>
            {
                try
                {
                    result = action(self.m_CoreWebView2);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warn($"ThreadCoreWebView2 Run exception {ex}");
                    throw;
                }
            });

            return result;
        }

        public static async Task RunAsync(this ThreadCoreWebView2 self, Func<CoreWebView2, Task> action,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            if (self == null)
            {
                return;
            }

            using var writer = new RunLogWriter("RunAsync", sourceFilePath, sourceLineNumber, memberName);
            // Needed because the operation from BeginInvoke completes when the async lambda
            // returns its Task at the first await, not when the action ends; awaiting this source
            // waits for the real end.
            var source = new TaskCompletionSource();
            await self.m_Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    await action(self.m_CoreWebView2);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warn($"ThreadCoreWebView2 RunAsync exception {ex}");
                    // Carries the failure to the awaiting caller; the early return prevents a
                    // second completion by SetResult.
                    source.SetException(ex);
                    return;
                }

                source.SetResult();
            }));

            await source.Task;
        }

        public static async Task<T> RunAsync<T>(this ThreadCoreWebView2 self, Func<CoreWebView2, Task<T>> action,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            var result = default(T);
            if (self == null)
            {
                return result;
            }

            using var writer = new RunLogWriter("RunAsync", sourceFilePath, sourceLineNumber, memberName);
            var source = new TaskCompletionSource();
            await self.m_Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    // Assigned inside the dispatcher lambda before SetResult, so the value
                    // returned after awaiting the source is the action's result.
                    result = await action(self.m_CoreWebView2);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warn($"ThreadCoreWebView2 RunAsync exception {ex}");
                    source.SetException(ex);
                    return;
                }

                source.SetResult();
            }));

            await source.Task;

            return result;
        }
    }
}
