/*
 * A step that waits Seconds seconds before reporting success; Load parses the Seconds attribute
 * and defaults it to 0.
 */
namespace DataBrowser.Flow.Steps;
public class Delay : Step
{
    public override async Task<ExecuteStep> Execute(CrawlTask task, CancellationToken cancel)
    {
        var exeResult = SuccessResult(task);
        // Cancellation ends the wait by throwing a TaskCanceledException out of Execute, since
        // nothing here catches it.
        await Task.Delay(TimeSpan.FromSeconds(Seconds), cancel).ConfigureAwait(false);
        return exeResult;
    }

    public double Seconds {get; set;}

    public override void Load(System.Xml.Linq.XElement element)
    {
        base.Load(element);
        Seconds = double.Parse(element.Attribute("Seconds")?.Value ?? "0");
    }

    public override StepType Type=>StepType.Delay;
}
