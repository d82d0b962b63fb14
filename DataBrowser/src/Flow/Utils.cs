/*
 * Extension helpers for flow steps: extracting a regex output, and the truth test that Break and
 * Condition use.
 */
namespace DataBrowser.Flow
{
    public static class Utils
    {
        /// <summary>
        /// Returns the named group out when it matched, and the whole match otherwise; for example,
        /// the pattern id=(?&lt;out&gt;\d+) on id=42 returns 42.
        /// </summary>
        public static string GetOutputValue(this System.Text.RegularExpressions.Match match)
        {
            var grp = match.Groups["out"];
            if(!grp.Success)
            {
                return match.Value;
            }
            return grp.Value;
        }
        
        /// <summary>
        /// An empty expression counts as true. An expression that resolves to empty, to 0, or to
        /// false in any letter case counts as false. Anything else, such as no, counts as true.
        /// </summary>
        public static bool EvaluateCondition(this CrawlTask task, string originExpression)
        {
            if(string.IsNullOrEmpty(originExpression))
            {
                return true;
            }
            var exp = task.HandleExpressionAndParam(originExpression);
            if(string.IsNullOrEmpty(exp))
            {
                return false;
            }
            var lower = exp.ToLower();
            if(lower == "0" || lower == "false")
            {
                return false;
            }
            return true;
        }
    }
}
