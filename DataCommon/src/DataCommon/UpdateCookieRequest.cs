namespace DataCommon
{
    /// <summary>
    /// A user's cookies as JSON (a list of cookies), sent by the client that changed them.
    /// </summary>
    public class UpdateCookieRequest
    {
        public string ClientId { get; set; }

        public string UserName { get; set; }

        public string Cookie { get; set; }
    }
}
