/*
 * A looping step. While its Expression evaluates true, it runs its nested Steps through the task.
 * It stops at the first failing pass or after MaxLoopCount passes. Load reads the condition, the
 * optional limit and the child steps from XML.
 */
namespace DataBrowser.Flow.Steps
{
    using System.Collections.Generic;

    public class Condition:Step
    {
        public string Expression { get; set; }

        public int MaxLoopCount {get; set;} = 1000;

        public List<Step> Steps { get; set; } = new List<Step>();


        public override async System.Threading.Tasks.Task<ExecuteStep> Execute(CrawlTask task, System.Threading.CancellationToken cancel)
        {
            var result = SuccessResult(task);
            int loopCount = 0;
            var input = task.HandleExpressionAndParam(Input);
            try
            {
                // The condition is checked before the counter is incremented, so a false condition
                // ends the loop without counting. With MaxLoopCount 1000, the 1001st true check
                // raises loopCount to 1001, fails the limit test and exits.
                while (task.EvaluateCondition(Expression) && ++loopCount <= MaxLoopCount)
                {
                    var step = await task.ExecuteSteps(Steps, cancel).ConfigureAwait(false);
                    if(!step.Result)
                    {
                        // A failing child pass is returned as is, so the caller sees the child's
                        // result rather than this step's.
                        return step;
                    }
                }
                // Reaching the limit only sets a message; ErrCode keeps whatever SuccessResult
                // gave it.
                if (loopCount > MaxLoopCount)
                {
                    result.ErrorMessage = "达到最大循环次数";
                }
            }
            catch (Exception e)
            {
                result.ErrCode = -1;
                result.ErrorMessage = $"{task.Id}-执行出错:{e}";
                Log.Warn($"[{task.Id}] Condition Execute Exception: {e}");
            }
            return result;
        }

        public override void Load(System.Xml.Linq.XElement element)
        {
            base.Load(element);
            Expression = element.Attribute("Expression")?.Value;
            var max = element.Attribute("MaxLoopCount")?.Value;
            if(!string.IsNullOrEmpty(max))
            {
                // int.Parse throws on non-numeric text, so a malformed MaxLoopCount makes loading
                // fail.
                MaxLoopCount = int.Parse(max);
            }
            var steps = element.Element("Steps");
            // Child steps are parsed against this step's Definition and added to Steps.
            Definition.GetSteps(steps, Steps, Definition);
        }
        public override StepType Type=>StepType.Condition;
    }
}
