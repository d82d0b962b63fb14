/*
 * Base class for flow steps. GetSteps creates each subclass, sets Definition, then calls Load,
 * which reads the shared attributes. Subclasses supply Execute and Type.
 */
using System.Xml;
using System.Xml.Linq;

namespace DataBrowser.Flow
{
    public abstract class Step
    {
        public Definition Definition { get; set; }
        public abstract Task<ExecuteStep> Execute(CrawlTask task, CancellationToken cancel);
        public virtual void Load(XElement element)
        {

            IXmlLineInfo lineInfo = element as IXmlLineInfo;
            if (lineInfo.HasLineInfo())
            {
                // Stored as "line:position", for example "12:5". This needs the document parsed
                // with SetLineInfo.
                this.LineNumber = lineInfo.LineNumber.ToString() + ":" + lineInfo.LinePosition.ToString();
            }
            // Keeps only the first line of the element's serialized XML.
            this.FirstLine = element.ToString().Split('\n')[0];
            this.Input = element.Attribute("Input")?.Value;
            string? output = element.Attribute("Output")?.Value;
            if (output == null)
            {
                // A missing Output becomes a random 32-character hex name, so each step still has
                // its own output key.
                output = Guid.NewGuid().ToString("N");
            }
            this.Output = output;
            this.BeginLog = element.Attribute("BeginLog")?.Value ?? string.Empty;
            this.EndLog = element.Attribute("EndLog")?.Value ?? string.Empty;
        }

        public string FirstLine { get; set; }
        public string LineNumber { get; set; }
        public string Input { get; set; }
        public string Output { get; set; }
        public string BeginLog { get; set; }
        public string EndLog { get; set; }
        public abstract StepType Type { get; }

        public ExecuteStep SuccessResult(CrawlTask task)
        {
            // ErrCode 0 makes ExecuteStep.Result true.
            return new ExecuteStep()
            {
                ErrCode = 0,
                ErrorMessage = "执行成功",
                Step = this,
                Task = task,
            };
        }
    }
}
