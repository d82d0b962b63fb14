namespace DataCommon
{
    /// <summary>
    /// Common code and message envelope for responses.
    /// </summary>
    public class BaseResponse
    {
        public int Code { get; set; }

        public string Message { get; set; }
    }
}
