/*
 * Holds the optional results used on a step timeout, a task timeout or a cancellation.
 */
namespace DataBrowser.Flow
{
    public class ErrorHandler
    {
        public ErrorHandlerConfig? StepTimeout { get; set; }
        public ErrorHandlerConfig? TaskTimeout { get; set; }
        public ErrorHandlerConfig? Cancelled { get; set; }

    }

    public class ErrorHandlerConfig
    {
        public string Result { get; set; }
    }
}
