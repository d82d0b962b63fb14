/*
 * Outcome of one step run. Result is true only when ErrCode is zero.
 */
namespace DataBrowser.Flow
{
    public class ExecuteStep
    {
        public CrawlTask Task { get; set; }

        public Step Step { get; internal set; }

        public bool Result => ErrCode == 0;
        public int ErrCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }
}
