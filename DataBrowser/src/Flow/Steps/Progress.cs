/*
 * Resolves and parses the progress expressions of a flow step. Execute turns Begin, End, TotalWork
 * and Finished into doubles and divides Finished by TotalWork. A failure inside that block becomes
 * an error result rather than an exception. Load fills defaults for every expression except Phase
 * and Description.
 */
using System.Xml.Linq;

namespace DataBrowser.Flow.Steps
{
    public class Progress : Step
    {
        /// <summary>
        /// 进度值表达式
        /// </summary>
        public string? Begin { get; set; }

        /// <summary>
        /// 进度值表达式
        /// </summary>
        public string? End { get; set; }

        /// <summary>
        /// 总阶段数值表达式
        /// </summary>
        public string? TotalPhase { get; set; }

        /// <summary>
        /// 当前所处阶段表达式
        /// </summary>
        public string? CurrentPhase { get; set; }

        /// <summary>
        /// 进度条描述
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// 当前阶段
        /// </summary>
        public string? Phase { get; set; }


        /// <summary>
        /// 总工作说表达式
        /// </summary>
        public string? TotalWork { get; set; }

        /// <summary>
        /// 完成工作数表达式
        /// </summary>
        public string? Finished { get; set; }


        /// <summary>
        /// Returns an already completed task. Errors inside the try set ErrCode -1 while the method
        /// still returns normally.
        /// </summary>
        public override Task<ExecuteStep> Execute(CrawlTask task, CancellationToken cancel)
        {
            var result = SuccessResult(task);
            // Resolved outside the try, so an exception here propagates to the caller instead of
            // becoming an error result.
            string input = task.HandleExpressionAndParam(Input);
            try
            {
                // Each value is an expression resolved at run time; double.Parse follows the
                // current culture's number format.
                var begin = double.Parse(task.HandleExpressionAndParam(Begin));
                var end = double.Parse(task.HandleExpressionAndParam(End));
                var totalWork = double.Parse(task.HandleExpressionAndParam(TotalWork));
                var finished = double.Parse(task.HandleExpressionAndParam(Finished));
                // Floating-point division does not throw: 3 of 4 gives 0.75, while the defaults 0
                // of 0 give NaN.
                var ratio = finished / totalWork;
            }
            catch (Exception ex)
            {
                result.ErrCode = -1;
                result.ErrorMessage = $"{task.Id}-执行出错:{ex}";
                Log.Warn($"[{task.Id}], Progress Execute Exception:{ex}");
            }

            return Task.FromResult(result);
        }


        public override void Load(XElement element)
        {
            base.Load(element);
            // Begin and End default to the 0.0 to 1.0 range, and both phase counts default to 1.
            // Phase stays null when absent, and Description is not read here.
            Begin = element.Attribute("Begin")?.Value ?? "0.0";
            End = element.Attribute("End")?.Value ?? "1.0";
            TotalPhase = element.Attribute("TotalPhase")?.Value ?? "1";
            CurrentPhase = element.Attribute("CurrentPhase")?.Value ?? "1";
            Phase = element.Attribute("Phase")?.Value;
            TotalWork = element.Attribute("TotalWork")?.Value ?? "0";
            Finished = element.Attribute("Finished")?.Value ?? "0";
        }

        public override StepType Type => StepType.Progress;
    }
}
