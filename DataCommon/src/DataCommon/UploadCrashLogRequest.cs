namespace DataCommon
{
    /// <summary>
    /// A client's unhandled exception, reported to the server.
    /// </summary>
    public class UploadCrashLogRequest
    {
        public string ClientId { get; set; }

        public string Version { get; set; }

        public bool Exit { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }

        public string InnerException { get; set; }
    }
}
