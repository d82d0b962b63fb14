using System.Collections.Generic;

namespace DataCommon
{
    /// <summary>
    /// Reply to a relayed ClientRequest, matched to it by RequestId.
    /// </summary>
    public class ClientResponse
    {
        /// <summary>
        /// 请求Id，对应请求ClientRequest.RequestId保持一致
        /// </summary>
        public string RequestId { get; set; }

        public int StatusCode { get; set; }

        public Dictionary<string, List<string>> Headers { get; set; }

        public byte[] Content { get; set; }

        public string ReasonPhrase { get; set; }
    }
}
