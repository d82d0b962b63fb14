// Stand-in for the outside Wellalia.Utility library, which can't be had: only the member that
// DataBrowser calls.
namespace Wellalia.Utility
{
    public static class Path
    {
        /// <summary>
        /// The running program's executable path.
        /// </summary>
        public static string GetExePath()
        {
            return System.Environment.ProcessPath;
        }
    }
}
