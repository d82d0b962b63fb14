/*
 * A disposable timer that starts when constructed. On Dispose it writes a trace line only if more
 * than 50 ms have passed, naming the operation and the caller's file, line and member.
 */
using System;
using System.Diagnostics;
using DataBrowser.Data;

namespace DataBrowser.Thread
{
    public class RunLogWriter : IDisposable
    {
        private string m_Name;
        private string m_SourceFilePath;
        private int m_SourceLineNumber;
        private string m_MemberName;
        private Stopwatch m_Stopwatch = new Stopwatch();

        public RunLogWriter(string name,
            [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
        {
            m_Name = name;
            m_SourceFilePath = sourceFilePath;
            m_SourceLineNumber = sourceLineNumber;
            m_MemberName = memberName;
            m_Stopwatch.Start();
        }

        public void Dispose()
        {
            m_Stopwatch.Stop();

            // The comparison is strict: 50 ms is not logged but 51 ms is. ElapsedMilliseconds
            // truncates, so 50.9 ms counts as 50 and is not logged.
            if (m_Stopwatch.ElapsedMilliseconds > 50)
            {
                Log.Trace($"{m_Name} use {m_Stopwatch.ElapsedMilliseconds} ms, {m_SourceFilePath} {m_SourceLineNumber} {m_MemberName}");
            }
        }
    }
}
