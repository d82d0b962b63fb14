using System.Collections.Generic;

namespace DataCommon
{
    /// <summary>
    /// An HTTP request relayed to a client. Headers maps each name to all of its values, and
    /// Content holds the raw body bytes.
    /// </summary>
    public class ClientRequest
    {
        /// <summary>
        /// 请求Id
        /// </summary>
        public string RequestId { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 客户端Id
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// 发送给指定客户端ID
        /// </summary>
        public string ToId { get; set; }

        /// <summary>
        /// 请求完整URL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Key 头信息名
        /// Value 头信息值可以有多个
        /// </summary>
        public Dictionary<string, List<string>> Headers { get; set; }

        /// <summary>
        /// 请求Method
        /// </summary>
        public string Method { get; set; }


        /// <summary>
        /// 请求Body
        /// </summary>
        public byte[] Content { get; set; }
    }
}
