using InvoiceVerify.Options;

namespace InvoiceVerify.Models
{
    public static class InvoiceConstant
    {
        /// <summary>
        ///发票Id
        /// </summary>
        public const string InvoiceId = "InvoiceId";


        /// <summary>
        ///发票缓存key
        /// </summary>
        public const string RedisInvoice = "Invoice:";

        /// <summary>
        /// 发票扫描文件存放的目录
        /// </summary>
        public const string FolderId = "InvoiceId";

        /// <summary>
        /// 获取发票资源的存放文件key
        /// </summary>
        /// <param name="resourceId"></param>
        /// <returns></returns>
        public static string GetInvoiceResource(string resourceId)
        {
            // For example, resourceId "abc" gives the key "InvoiceResource:abc".
            return "InvoiceResource:" + resourceId;
        }

        /// <summary>
        /// 此发票已被删除
        /// </summary>
        public const string InvoiceIsDelete = "该发票已被删除";

        /// <summary>
        /// 只允许设置自定义的发票类型
        /// </summary>
        public const string CustomInvoiceCategory = "只允许设置自定义票种";

        /// <summary>
        ///     默认未知的因为类型ID
        /// </summary>
        public const string InvoiceTypeDefault = "-1";

        /// <summary>
        ///     未知的因为类型
        /// </summary>
        public const string InvoiceTypeDefaultName = "无费用类型";

        /// <summary>
        ///     专用发票字符
        /// </summary>
        public const string SpecialInvoice = "专用发票";

        /// <summary>
        ///     非专用发票字符
        /// </summary>
        public const string NonSpecialInvoice = "非专用发票";

        /// <summary>
        ///     扫描文件最大限制
        /// </summary>
        public const int MaxInvoiceFile = 10 * 1024 * 1024;

        /// <summary>
        ///     文件夹查询全部
        /// </summary>
        public const string Allfolder = "all";

        /// <summary>
        ///     没有文件夹
        /// </summary>
        public const string Nofolder = "nofolder";


        /// <summary>
        /// 未知发票类型
        /// </summary>
        public const string UnknownInvoiceCategory = "999";

        /// <summary>
        /// 发票日期不能为空
        /// </summary>
        public const string InvoiceDataEmpty = "开票日期不能为空";



        /// <summary>
        /// 发票夹类型收入发票
        /// </summary>
        public const string IncomeInvoice = "Income";

        /// <summary>
        /// 发票夹类型支出发票
        /// </summary>
        public const string OutputInvoice = "Output";

        /// <summary>
        /// 发票夹类型出差发票
        /// </summary>
        public const string TravelInvoice = "Travel";


        /// <summary>
        /// 发票夹类型全部发票
        /// </summary>
        public const string AllInvoice = "All";

        /// <summary>
        /// 发票夹类型上传发票
        /// </summary>
        public const string UploadInvoice = "Upload";


        /// <summary>
        /// 发票夹类型验证发票
        /// </summary>
        public const string ValidataInvoice = "Validata";


        /// <summary>
        /// 纸质发票
        /// </summary>
        public const string PaperCategoryType = InvoiceCategory.PaperCategoryType;
        /// <summary>
        /// Aliases of the InvoiceCategory values, so both classes always agree.
        /// </summary>
        public const string ElectronicCategoryType = InvoiceCategory.ElectronicCategoryType;

        /// <summary>
        /// Static and writable, unlike the surrounding constants, so it can be changed at runtime
        /// for the whole process.
        /// </summary>
        public static double SyncEnterpriseExpireMinute = 30;



        /// <summary>
        ///     一个发票最多允许几个关联项目
        /// </summary>
        public static int MaxInvoiceValidateCount { get { return 6; } }


        /// <summary>
        /// 发票夹结构目录
        /// </summary>
        public const string Invoices = "Invoices";

        /// <summary>
        /// 邮箱附件路径
        /// </summary>
        public const string EmailAttachment = "EmailAttachment";
        /// <summary>
        /// 邮箱附件创建路径
        /// </summary>
        public const string EmailAttachment_Create = "EmailAttachment_Create";


        /// <summary>
        /// For example, enterpriseId "e1" gives "SyncEnterpriseInvoice:e1".
        /// </summary>
        public static string GetSyncEnterpriseInvoice(string enterpriseId) => "SyncEnterpriseInvoice:" + enterpriseId;
        public static string ExportInvoiceFile = "ExportInvoiceFile";
        public const string LackInfoErrorQrcode = "发票信息不全，无法正确解析发票二维码";
        public const string InvoiceScans = "InvoiceScans";
        public const string OpenValidateInvoice = "OpenValidateInvoice";
    }
}
