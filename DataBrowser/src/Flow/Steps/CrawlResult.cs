/*
 * A step that resolves its Input through the task's expression and parameter handling, passes the
 * resulting value to task.OnCrawlResult, and then reports success.
 */
namespace DataBrowser.Flow.Steps
{
    class CrawlResult:Step
    {
        public override System.Threading.Tasks.Task<ExecuteStep> Execute(CrawlTask task, System.Threading.CancellationToken cancel)
        {
            var exeResult = SuccessResult(task);
            var result = task.HandleExpressionAndParam(Input);
            task.OnCrawlResult(result);
            return System.Threading.Tasks.Task.FromResult(exeResult);
        }

        public override StepType Type=>StepType.CrawlResult;
    }
}
