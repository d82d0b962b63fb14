using System.Collections.Generic;

namespace DataCommon
{
    public class CheckStatusRequest
    {
        /// <summary>
        /// 省份（拼音大写）：SH:上海
        /// </summary>
        public string province { get; set; }
        /// <summary>
        /// 用户名（普通用户为邮箱账号, UKEY用户为UKEY账号）
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 子账户ID（整形），空默认0：
        /// </summary>
        public int SubAccount { get; set; }
        /// <summary>
        /// UKEY用户ID
        /// </summary>
        public string DeviceId { get; set; }
        /// <summary>
        /// 是否UKEY用户
        /// </summary>
        public bool IsUkeyUser { get; set; }

    }


    /// <summary>
    /// Status query plus the tax bureau cookie to test.
    /// </summary>
    public class CookieAndStatusInfo : CheckStatusRequest
    {
        /// <summary>
        /// 税局cookiee
        /// </summary>
        public string Cookie { get; set; }
    }
    /// <summary>
    /// Batch cookie check. IsUpdate tells the receiver to store the supplied cookies.
    /// </summary>
    public class SetCookieAndCheckStatusRequest
    {
        /// <summary>
        /// Cookie是否更新（true：需要刷新本次携带的cookie）
        /// </summary>
        public bool IsUpdate { get; set; }

        /// <summary>
        /// 检测登录情况，校验Cookie是否有效
        /// </summary>
        public List<CookieAndStatusInfo> CheckList { get; set; }
    }
}
