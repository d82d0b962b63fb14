/*
 * Holds the HTTP method, headers and body that a script passes as JSON options to the JsApi
 * Download call.
 */
namespace DataBrowser.Flow.Steps;

public class DownloadOptions
{
    public string method { get; set; }
    public Dictionary<string, string> headers { get; set; }
    public string body { get; set; }
}
