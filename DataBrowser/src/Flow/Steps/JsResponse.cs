/*
 * Data holders. Response is one configured response rule read by Javascript.Load: a URL pattern
 * with its script. JsResponse describes a fetched response with its status, body and headers.
 */
using System.Collections.Generic;

namespace DataBrowser.Flow.Steps;
public class Response 
{
    public string Expression{get; set;}

    public string Source { get; set; }

    public string Url {get; set;}
    public bool LogHeaders { get; set; }
}

public class JsResponse
{
    public string url { get; set; }
    public bool ok {get; set;}
    public int status { get; set; }
    public string statusText { get; set; }
    public string Body { get; set; }
    public List<KeyValuePair<string, string>> Headers { get; set; }
}
