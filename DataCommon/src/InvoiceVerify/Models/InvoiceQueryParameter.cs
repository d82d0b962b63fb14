using DataCommon;
using InvoiceVerify.EntityFramework.Entities;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace InvoiceVerify.Models
{
    /// <summary>
    /// 查询的参数
    /// </summary>
    public  class InvoiceQueryParameter
    {
        /// <summary>
        /// 发票来源
        /// </summary>
        public InvoiceSourceOptions InvoiceSource { get; set; }

        /// <summary>
        ///是否是收费用户
        ///收费用户强制执行实时查验
        /// </summary>
        public bool IsChargeUser { get; set; }

        /// <summary>
        /// 第三方使用者Id
        /// </summary>
        public string ThirdUserId { get; set; }

        /// <summary>
        /// 查询级别，一般用于服务端查询时候切换查询路由，“0：一般来源（默认）
        /// 1：优先从普通电子发票服务查询
        /// 2：优先从云发票查询
        /// 3：优先从财政系统查询
        /// 4：优先从专票系统查询
        /// 5：优先从四川系统查询
        ///”
        /// </summary>
        public int Level { get; set; }


        /// <summary>
        /// Identifiers of the requester, carried along with the query.
        /// </summary>
        public string VendorId { get; set; }
        public string EnterpriseId { get; set; }

        public string QueryId { get; set; }

        public string BuyerCompany { get; set; }
        /// <summary>
        /// 平台，支持查验的平台，外部调用时候可以加平台，例如：<see cref="Platforms.Third"/>(第三方使用者)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Platform { get; set; }
        /// <summary>
        /// app修改查验逻辑了
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AppChannel { get; set; }


        /// <summary>
        /// 第三方接入客户端时的应用渠道，由发票API服务下发，后续请求可携带此渠道信息，例如：appkey
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ClientAppCode { get; set; }

        /// <summary>
        /// 订阅查询，该流水供外部二次开发统计使用
        /// </summary>
        public string InvoiceQuery { get; set; }

        /// <summary>
        /// 查验类型<see cref="QueryCategory"/>
        /// </summary>
        public string QueryCategory { get; set; }

        /// <summary>
        /// 动态配置
        /// </summary>
        public Dictionary<string, string> DsConfig { get; set; }
    }

    /// <summary>
    /// API接口发票查询工具返回：发票信息模型类
    /// </summary>
    public class InvoiceQueryResult
    {
        /// <summary>
        /// 查询是否成功（true：查询成功 false：查询出错）
        /// </summary>
        [JsonProperty(Order = -100)]
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 查询无数据
        /// </summary>
        public bool IsEmpty { get; set; }
        #region 调用返回

        /// <summary>
        /// API查询返回消息状态码
        /// 1000调用成功
        /// 3005接口访问限制
        /// 3006免费查验超限
        /// 3007需要进行滑块图片验证
        /// <see cref="ResCode"/>
        /// </summary>
        public string ResCode { get; set; }

        /// <summary>
        /// API查询返回消息-中文文字的消息状态码
        /// </summary>
        public string ResMsg { get; set; }

        /// <summary>
        /// API查询返回消息内容 正常情况下会返回的数据
        /// </summary>
        public string ResContent { get; set; }
        #endregion

        #region 发票属性

        /// <summary>
        /// 发票信息实体 正常情况下会返回的数据
        /// 如果 返回 错误信息 此对象为null
        /// </summary>
        public InvoiceQueryInfo Invoice { get; set; }

        /// <summary>
        /// 图片链接url
        /// </summary>
        public string PictureUrl { get; set; }

        /// <summary>
        /// pdf链接url
        /// </summary>
        public string FileUrl { get; set; }

        /// <summary>
        /// 发票验证状态
        /// </summary>
        [JsonProperty(Order = -100)]
        public InvoiceValidateCode ValidateCode { get; set; }

        /// <summary>
        /// 发票验证状态消
        /// 做几个状态
        /// 1.查询失败，不符合规范，请核对后重新输入，（会出现在票夹列表保存后再验票 内容1075不规范的发票）
        /// 2.请求失败：XXXX 原因
        /// 3.请求成功：发票状态:XX 查验成功时间：XX
        /// </summary>
        [JsonProperty(Order = -100)]
        public string ValidateMessage { get; set; }
        #endregion

        #region  查验日志

        /// <summary>
        /// 原始API接口URL
        /// </summary>
        public string SourceRequest { get; set; }


        /// <summary>
        /// 请求整体的Url，可以可以直接请求的
        /// </summary>
        public string Request { get; set; }

        /// <summary>
        /// 请求查验接口Url
        /// </summary>
        public string RequestUrl { get; set; }


        /// <summary>
        /// 请求接口原始返回值
        /// </summary>
        public string Response { get; set; }

        /// <summary>
        /// 验证Id
        /// </summary>
        public string InvoiceValidateId { get; set; }
        #endregion


        /// <summary>
        /// A new result reads as failed, uncached and UnkownError, with a non-null Invoice. A
        /// caller must set IsSuccess and ValidateCode explicitly to report success.
        /// </summary>
        public InvoiceQueryResult()
        {
            IsSuccess = false;
            IsCache = false;
            ValidateCode = InvoiceValidateCode.UnkownError;
            Invoice = new InvoiceQueryInfo();
        }
        public bool IsCache { get; set; }

        /// <summary>
        /// True only for the Really status. IsSuccess alone does not imply a genuine invoice.
        /// </summary>
        public bool IsReally()
        {
            return ValidateCode == InvoiceValidateCode.Really;
        }
    }
}
