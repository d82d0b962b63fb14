using System;
using System.Collections.Generic;

namespace InvoiceVerify.Models
{
    /// <summary>
    /// One line item of an invoice. The vehicle and toll fields are filled only for those invoice
    /// kinds.
    /// </summary>
    public class InvoiceProductInfo
    {
        /// <summary>
        /// 货物或服务编码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 货物或服务名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 总额
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// 税率
        /// </summary>
        public decimal TaxRate { get; set; }

        /// <summary>
        /// 税额
        /// </summary>
        public decimal TaxPrice { get; set; }


        /// <summary>
        /// 规格型号
        /// </summary>
        public string SpecModel { get; set; }

        /// <summary>
        /// 单位
        /// </summary>
        public string MeasureUnit { get; set; }


        /// <summary>
        /// 数量
        /// </summary>
        public decimal Qty { get; set; }

        /// <summary>
        /// 单价
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// 厂牌型号
        /// </summary>
        public string BrankNumber { get; set; }

        /// <summary>
        /// 车辆类型
        /// </summary>
        public string CarType { get; set; }

        /// <summary>
        /// 通行日期开始
        /// </summary>
        public string PassDateStart { get; set; }

        /// <summary>
        /// 通行日期结束
        /// </summary>
        public string PassDateEnd { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string ProductVersion { get; set; }
    }
    /// <summary>
    /// 发票查询因子
    /// </summary>
    public class InvoiceQueryFactor
    {
        /// <summary>
        /// 金额
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// 发票代码
        /// </summary>
        public string InvoiceCode { get; set; }

        /// <summary>
        /// 发票号码
        /// </summary>
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// 发票日期
        /// </summary>
        public DateTime InvoiceDate { get; set; }

        /// <summary>
        /// 发票类型
        /// </summary>
        public string InvoiceCategoryCode { get; set; }

        /// <summary>
        /// 发票总额
        /// </summary>
        public decimal TotalPrice { get; set; }

        /// <summary>
        /// 验证码
        /// </summary>
        public string InvoiceCheckCode { get; set; }

        /// <summary>
        /// 条形码
        /// </summary>
        public string Barcode { get; set; }

        /// <summary>
        /// 出票方纳税人识别码
        /// </summary>
        public string TaxpayerCode { get; set; }

        /// <summary>
        /// hash标志
        /// 发票代码后24位 + 发票号码
        /// </summary>
        public string Hash { get; set; }
    }
    /// <summary>
    ///发票信息
    /// </summary>
    public class InvoiceQueryInfo
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 金额
        /// 货物不含税价格
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// 发票代码
        /// </summary>
        public string InvoiceCode { get; set; }

        /// <summary>
        /// 发票号码
        /// </summary>
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// 发票日期
        /// </summary>
        public string InvoiceDate { get; set; }
        /// <summary>
        /// 发票日期 解析后的
        /// </summary>
        public DateTime TInvoiceDate { get; set; }

        /// <summary>
        /// 发票类型
        /// </summary>
        public string InvoiceCategory { get; set; }

        /// <summary>
        ///     发票类型代码
        /// </summary>
        public string InvoiceCategoryCode { get; set; }

        /// <summary>
        /// 发票验证码
        /// </summary>
        public string InvoiceCheckCode { get; set; }

        /// <summary>
        /// 发价方纳税人识别码
        /// </summary>
        public string TaxpayerCode { get; set; }

        /// <summary>
        /// 发价方联系电话银行开户行
        /// </summary>
        public string Contact { get; set; }

        /// <summary>
        /// 发价方银行账号
        /// </summary>
        public string BankAccount { get; set; }

        /// <summary>
        /// 发价方公司
        /// </summary>
        public string InvoiceCompany { get; set; }

        /// <summary>
        /// 购买方的纳税人识别号
        /// </summary>
        public string BuyerTaxCode { get; set; }

        /// <summary>
        /// 购买方联系电话银行开户行
        /// </summary>
        public string BuyerContact { get; set; }

        /// <summary>
        /// 购买方银行账号
        /// </summary>
        public string BuyerBankAccount { get; set; }

        /// <summary>
        /// 购买方公司
        /// </summary>
        public string BuyerCompany { get; set; }

        /// <summary>
        /// 总金额
        /// </summary>
        public decimal TotalPrice { get; set; }

        /// <summary>
        /// 总税额
        /// </summary>
        public decimal TotalTaxPrice { get; set; }

        /// <summary>
        /// 税率
        /// </summary>
        public string TotalTaxrate { get; set; }
        /// <summary>
        /// 购买货物详单
        /// </summary>
        public string BuyContent { get; set; }

        /// <summary>
        /// 收款人
        /// </summary>
        public string Payee { get; set; }

        /// <summary>
        /// 审核
        /// </summary>
        public string Checker { get; set; }

        /// <summary>
        /// 开票人
        /// </summary>
        public string Drawer { get; set; }


        /// <summary>
        /// 商品编码
        /// </summary>
        public string CommodityCode { get; set; }

        /// <summary>
        /// 商品明细
        /// </summary>
        public List<InvoiceProductInfo> InvoiceProducts { get; set; }

        /// <summary>
        /// 发票链接url
        /// </summary>
        public string FileUrl { get; set; }

        /// <summary>
        /// 机器编码
        /// </summary>
        public string MachineCode { get; set; }

        /// <summary>
        /// 抬头
        /// </summary>
        public string InvoiceTitle { get; set; }

        /// <summary>
        /// 省份
        /// </summary>
        public string InvoiceProvince { get; set; }
        /// <summary>
        ///	原始发票图片或pdf的地址
        /// </summary>
        public string PictureUrl { get; set; }

        /// <summary>
        /// 机动车详细信息
        /// </summary>
        public VehicleDetail VehicleDetail { get; set; }

        /// <summary>
        /// 二手车详细信息
        /// </summary>
        public UsedVehicleDetail UsedVehicleDetail { get; set; }


        /// <summary>
        /// 条形码
        /// </summary>
        public string Barcode { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string InvoiceComment { get; set; }

        #region 规范发票日志

        /// <summary> 
        /// 销方地址
        /// </summary>
        public string SellerAddress { get; set; }

        /// <summary>
        /// 销方电话
        /// </summary>
        public string SellerTelephone { get; set; }

        /// <summary>
        /// 购方地址
        /// </summary>
        public string BuyerAddress { get; set; }

        /// <summary>
        /// 购方电话
        /// </summary>
        public string BuyerTelephone { get; set; }

        /// <summary>
        /// 销方开户行名称
        /// </summary>
        public string SellerBankName
        {
            // SellerBankName, SellerContact and Contact share one backing value. Setting any one
            // of them changes the other two.
            get { return Contact; }
            set { Contact = value; }
        }

        /// <summary>
        /// 销方开户行账号
        /// </summary>
        public string SellerBankingAccount { get; set; }

        /// <summary>
        /// 购方开户行名称
        /// </summary>
        public string BuyerBankName { get; set; }

        /// <summary>
        /// 购方开户行账号
        /// </summary>
        public string BuyerBankingAccount { get; set; }

        /// <summary>
        /// 销方开户行名称
        /// </summary>
        public string SellerContact
        {
            // Alias of Contact, so it is the same storage as SellerBankName.
            get { return Contact; }
            set { Contact = value; }
        }
        /// <summary>
        /// 销方开户行账号
        /// </summary>
        public string SellerBankAccount
        {
            // Alias of BankAccount. SellerBankingAccount is a separate property and is not linked
            // to it.
            get { return BankAccount; }
            set { BankAccount = value; }
        }
        /// <summary>
        /// 销方公司
        /// </summary>
        public string SellerCompany
        {
            // Alias of InvoiceCompany.
            get { return InvoiceCompany; }
            set { InvoiceCompany = value; }
        }

        /// <summary>
        /// 销方纳税人识别码
        /// </summary>
        public string SellerTaxCode
        {
            // Alias of TaxpayerCode, so seller-side names and the original names always hold the
            // same value.
            get { return TaxpayerCode; }
            set { TaxpayerCode = value; }
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
        #endregion


        /// <summary>
        /// Starts as Unknown until a query sets it.
        /// </summary>
        public InvoiceSelfStatus InvoiceStatus { get; set; } = InvoiceSelfStatus.Unknown;

        /// <summary>
        /// Starts as Nono, whereas InvoiceQueryResult starts its own ValidateCode at UnkownError.
        /// </summary>
        public InvoiceValidateCode ValidateCode { get; set; } = InvoiceValidateCode.Nono;
    }


    /// <summary>
    /// Rules for inferring a category from an invoice code. The constructor ensures CategoryMatchs
    /// is never null on a fresh instance, but EInvoices may be null.
    /// </summary>
    public class CategoryMatchConfig
    {
        public int Version { get; set; }
        public List<string> EInvoices { get; set; }
        public CategoryMatchConfig()
        {
            CategoryMatchs = new List<CategoryMatch>();
        }
        public List<CategoryMatch> CategoryMatchs { get; set; }
    }
    /// <summary>
    /// A candidate category Code, a required code Length, and the character tests that must hold.
    /// </summary>
    public class CategoryMatch
    {
        public string Code { get; set; }
        public int Length { get; set; }
        public CategoryMatch()
        {
            CharMatchs = new List<CharMatch>();
        }
        public List<CharMatch> CharMatchs { get; set; }
    }
    /// <summary>
    /// Compares the character at Index with Value. Operate selects the comparison kind.
    /// </summary>
    public class CharMatch
    {
        public int Index { get; set; }
        public string Value { get; set; }
        public int Operate { get; set; }
    }
    /// <summary>
    /// Extra fields for the used-vehicle category (15).
    /// </summary>
    public class UsedVehicleDetail
    {
        /// <summary>
        ///     车辆类型
        /// </summary>
        public string CarType { get; set; }
        /// <summary>
        ///     厂牌型号
        /// </summary>
        public string BrankNumber { get; set; }
        /// <summary>
        ///     登记证书号
        /// </summary>
        public string CertificateNumber { get; set; }
        /// <summary>
        ///     车辆识别代码/车架号
        /// </summary>
        public string VehicleIdentificationCode { get; set; }
        /// <summary>
        ///     车牌号
        /// </summary>
        public string LicensePlate { get; set; }
        /// <summary>
        ///     完税证明号
        /// </summary>
        public string DutyPaidNumber { get; set; }
        /// <summary>
        ///     登记证号
        /// </summary>
        public string RegistrationNumber { get; set; }

        /// <summary>
        ///     拍卖方纳税人识别号
        /// </summary>
        public string AuctionTaxCode { get; set; }

        /// <summary>
        ///     拍卖方名称
        /// </summary>
        public string AuctionCompany { get; set; }

        /// <summary>
        ///     拍卖方地址
        /// </summary>
        public string AuctionAddress { get; set; }

        /// <summary>
        ///     拍卖方电话
        /// </summary>
        public string AuctionTelephone { get; set; }

        /// <summary>
        ///     拍卖方银行账号、开户行
        /// </summary>
        public string AuctionBankAccount { get; set; }

        /// <summary>
        ///     统一发票监制章（市场名称）纳税人识别号
        /// </summary>
        public string MarketTaxCode { get; set; }

        /// <summary>
        ///     统一发票监制章（市场名称）名称
        /// </summary>
        public string MarketCompany { get; set; }

        /// <summary>
        ///     统一发票监制章（市场名称）地址
        /// </summary>
        public string MarketAddress { get; set; }

        /// <summary>
        ///     统一发票监制章（市场名称）电话
        /// </summary>
        public string MarketTelephone { get; set; }

        /// <summary>
        ///     统一发票监制章（市场名称）银行账号、开户行
        /// </summary>
        public string MarketBankAccount { get; set; }

        /// <summary>
        ///     转入地车辆管理所名称
        /// </summary>
        public string TransferVehicleManagement { get; set; }

    }
    /// <summary>
    /// Extra fields for the motor-vehicle category (03).
    /// </summary>
    public class VehicleDetail
    {
        /// <summary>
        ///     机动车销售统一发票代码
        /// </summary>
        public string IDCode { get; set; }

        /// <summary>
        ///     车辆类型
        /// </summary>
        public string CarType { get; set; }

        /// <summary>
        ///     厂牌型号
        /// </summary>
        public string BrankNumber { get; set; }

        /// <summary>
        ///     产地
        /// </summary>
        public string Origin { get; set; }

        /// <summary>
        ///     合格证号
        /// </summary>
        public string CertificateNumber { get; set; }

        /// <summary>
        ///     商检单号
        /// </summary>
        public string CommodityInspectionNumber { get; set; }

        /// <summary>
        ///     发动机号码
        /// </summary>
        public string EngineCode { get; set; }


        /// <summary>
        ///     进口证明书号
        /// </summary>
        public string ImportationNumber { get; set; }

        /// <summary>
        ///     吨位
        /// </summary>
        public string Tonnage { get; set; }

        /// <summary>
        ///     载客数 
        /// </summary>
        public string SeatingCapacity { get; set; }
        /// <summary>
        ///     车辆识别代码(车架号)
        /// </summary>
        public string VehicleIdentificationCode { get; set; }
        /// <summary>
        ///     主管税务机关代码
        /// </summary>
        public string TaxOfficeCode { get; set; }
        /// <summary>
        ///     主管税务机关名称
        /// </summary>
        public string TaxOfficeName { get; set; }
        /// <summary>
        /// 完税证明号码
        /// <see cref="CarType"/> 二手车才有此信息
        /// </summary>
        public string DutyPaidNumber { get; set; }
    }
}
