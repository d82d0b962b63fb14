/*
 * Extension methods that run a delegate, from any thread, on the dispatcher thread that owns a WPF
 * object, and hand back its result. For a null target, each overload returns at once (or returns
 * default). Each call is timed with RunLogWriter, which receives the caller's file, line and
 * member. An ObjectDisposedException or InvalidOperationException from the delegate is swallowed
 * silently. Any other exception is logged and reaches the caller: the synchronous forms rethrow it
 * through Dispatcher.Invoke, and the async forms pass it through a TaskCompletionSource.
 */
using DataBrowser.Data;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static System.Net.WebRequestMethods;

namespace DataBrowser.Thread
{
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Blocks the calling thread until the action has run on self's dispatcher; if the caller
        /// is already on that thread, Invoke runs the action directly.
        /// </summary>
        public static void Run<T>(this T self, Action<T> action,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
            where T : DispatcherObject
        {
            if (self == null)
            {
                return;
            }

            // Disposed when Run returns, so the logged time includes waiting in the dispatcher
            // queue as well as the action itself.
            using var watcher = new RunLogWriter("Run", sourceFilePath, sourceLineNumber, memberName);
            self.Dispatcher.Invoke(() =>
            {
                try
                {
                    action(self);
                }
                catch (ObjectDisposedException)
                {

                }
                catch (System.InvalidOperationException)
                {

                }
                catch (Exception ex)
                {
                    // A rethrow inside the Invoke callback propagates out of Dispatcher.Invoke to
                    // the caller of Run, after the log line is written.
                    Log.Warn($"Window Run exception {ex}");
                    throw;
                }
            });
        }

        public static T Run<W, T>(this W self, Func<W, T> action,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
            where W : DispatcherObject
        {
            // Stays default(T), for example 0 for int or null for a reference type, when self is
            // null or the action throws one of the two swallowed exception types.
            var result = default(T);
            if (self == null)
            {
                return result;
            }

            using var writer = new RunLogWriter("Run", sourceFilePath, sourceLineNumber, memberName);
            self.Dispatcher.Invoke(() =>
            {
                try
                {
                    result = action(self);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warn($"Window Run exception {ex}");
                    throw;
                }
            });
            return result;
        }

        public static async Task RunAsync<T>(this T self, Func<T, Task> action,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
            where T : DispatcherObject
        {
            if (self == null)
            {
                return;
            }

            using var writer = new RunLogWriter("RunAsync", sourceFilePath, sourceLineNumber, memberName);
            // BeginInvoke on an async lambda completes once the lambda reaches its first await, so
            // awaiting it alone would return early; this source completes only when the action has
            // fully finished or failed.
            var source = new TaskCompletionSource();
            await self.Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    await action(self);
                }
                catch(ObjectDisposedException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warn($"Window RunAsync exception {ex}");
                    // Returning here skips SetResult, so the source is completed exactly once,
                    // with the exception that the caller's await rethrows.
                    source.SetException(ex);
                    return;
                }

                source.SetResult();
            }));

            await source.Task;
        }

        public static async Task<T> RunAsync<W, T>(this W self, Func<W, Task<T>> action,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
            where W : DispatcherObject
        {
            var result = default(T);
            if (self == null)
            {
                return result;
            }

            using var writer = new RunLogWriter("RunAsync", sourceFilePath, sourceLineNumber, memberName);
            var source = new TaskCompletionSource();
            await self.Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    // The lambda writes the captured result before calling SetResult, so the read
                    // after awaiting source.Task sees the action's value.
                    result = await action(self);
                }
                catch(ObjectDisposedException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warn($"Window RunAsync exception {ex}");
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
