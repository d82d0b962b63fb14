using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace InvoiceVerify.Models
{
    /// <summary>
    /// Numeric result codes. The Description attributes hold the Chinese message for each code.
    /// </summary>
    public static class ResCode
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public static int Init { get; } = 0;

        /// <summary>
        /// 成功
        /// </summary>
        [Description("调用成功")]
        public static int Success { get; } = 1000;

        /// <summary>
        /// 错误
        /// </summary>
        public static int Error { get; } = 1001;

        /// <summary>
        /// Token无效
        /// </summary>
        [Description("Token无效")]
        public static int TokenInvalidError { get; } = 1002;


        /// <summary>
        /// 业务逻辑不正确
        /// </summary>
        [Description("业务逻辑不正确")]
        public static int LogicError { get; } = 1005;

        /// <summary>
        /// 需要更新加密策略
        /// </summary>
        [Description("更新加密策略")]
        public static int ProtectionVersion { get; } = 1006;

        /// <summary>
        ///服务商密钥需要客户端调用前置接口后产生，现在是空的
        /// </summary>
        [Description("需要调用前置接口")]
        public static int ProtectionNeedPredecessor { get; } = 1007;

        /// <summary>
        /// 需要图形验证码
        /// </summary>
        [Description("需要图形验证码")]
        public static int NeedCaptchaImage { get; } = 1008;
        /// <summary>
        /// API接口不符合规范
        /// </summary>
        [Description("API接口出错")]
        public static int ApiInterfaceError { get; } = 1009;


        /// <summary>
        /// 个人名称不能为空
        /// </summary>
        [Description("名称不允许为空")]
        public static int NameIsEmptyError { get; } = 1010;
        /// <summary>
        /// 第三方开发接口请求出错
        /// </summary>
        [Description("第三方开放接口出错")]
        public static int OpenApiError { get; } = 1012;
        /// <summary>
        /// 报销发票不合规
        /// </summary>
        [Description("报销发票不合规")]
        public static int ReimburseInvoiceError { get; } = 1052;

        /// <summary>
        /// 客户端需要强制更新
        /// </summary>
        [Description("客户端需要更新")]
        public static int ClientNeedUpdate { get; } = 1053;
        /// <summary>
        /// Code for an invoice that already exists.
        /// </summary>
        [Description("发票已存在")]
        public static int InvoiceExist { get; } = 1054;
        /// <summary>
        /// 服务端接口访问受限
        /// </summary>
        [Description("服务端接口访问受限")]
        public static int LimitError { get; } = 3005;
        /// <summary>
        /// InvoiceOCR服务超限
        /// </summary>
        [Description("InvoiceOcr限制")]
        public static int InvoiceOcrLimitError { get; } = 3006;

        /// <summary>
        /// 需要滑块验证码校验
        /// </summary>
        [Description("需要进行滑块验证码验证")]
        public static int NeedSliderVerify { get; } = 3007;

        /// <summary>
        /// 获取本机号码失败
        /// </summary>
        [Description("获取本机号码失败")]
        public static int RefreshNativePhoneCode { get; } = 3008;

        /// <summary>
        /// 注销中
        /// </summary>
        [Description("账号注销中")]
        public static int AccountCanceling { get; } = 3009;

        /// <summary>
        /// GetDescription answers only from this dictionary, filled once from the Description
        /// attributes above (a code without one has no entry).
        /// </summary>
        private static Dictionary<int, string> s_dics { get; } = new Dictionary<int, string>();

        static ResCode()
        {
            foreach (var property in typeof(ResCode).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                var description = property.GetCustomAttribute<DescriptionAttribute>();
                if (description != null && property.PropertyType == typeof(int))
                {
                    s_dics[(int)property.GetValue(null)] = description.Description;
                }
            }
        }

        /// <summary>
        /// Gives an empty string, never null, for a code that has no entry.
        /// </summary>
        public static string GetDescription(int value)
        {
            if (s_dics.ContainsKey(value))
            {
                return s_dics[value];
            }

            return string.Empty;
        }

    }
}
