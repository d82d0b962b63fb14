namespace DataBrowser.Flow
{
    public enum StepType
    {
        Break,
        Condition,
        CrawlResult,
        Delay,
        Download,
        FileDownloader,
        Javascript,
        Js,
        Navigate,
        Progress,
        Wait,
    }

    /// <summary>
    /// What a Wait step waits for: a loaded page or a received response.
    /// </summary>
    public enum WaitType
    {
        Load,
        Response,
    }
}
