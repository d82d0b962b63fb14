/*
 * A step that stops the flow when its condition holds, reporting the stop as an error result
 * rather than throwing.
 */
namespace DataBrowser.Flow.Steps
{
    public class Break:Step
    {
        public override System.Threading.Tasks.Task<ExecuteStep> Execute(CrawlTask task, System.Threading.CancellationToken cancel)
        {
            var result = SuccessResult(task);
            // EvaluateCondition treats a null or empty Expression as true, so a Break with no
            // Expression attribute always exits.
            if(task.EvaluateCondition(Expression))
            {
                result.ErrCode = -1;
                result.ErrorMessage = "已退出执行";
            }
            return System.Threading.Tasks.Task.FromResult(result);
        }

        public string Expression {get; set;}


        public override void Load(System.Xml.Linq.XElement element)
        {
            base.Load(element);
            Expression = element.Attribute("Expression")?.Value;
        }
        
        public override StepType Type => StepType.Break;
    }
}
