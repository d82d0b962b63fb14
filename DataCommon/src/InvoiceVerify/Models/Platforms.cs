namespace InvoiceVerify.Models
{
    /// <summary>
    /// 平台，支持查验的平台，外部调用时可以加此平台
    /// </summary>
    public class Platforms
    {


        /// <summary>
        /// 第三方--供外部调用综合发票查验API服务
        /// </summary>
        public const string Third = "第三方合作";
    }
}
