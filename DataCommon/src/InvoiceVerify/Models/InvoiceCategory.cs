using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceVerify.Models
{
    /// <summary>
    /// Catalogue of invoice categories. The static helpers below all search AllCates by Code, so a
    /// code that is absent from the list answers false, empty or the default name.
    /// </summary>
    public  class InvoiceCategory
    {
        /// <summary>
        /// 01增值税专用发票
        /// </summary>
        public const string SpecialInvoice = "01";
        /// <summary>
        /// 03机动车销售统一发票
        /// </summary>
        public const string VehicleInvoice = "03";

        /// <summary>
        /// 04增值税普通发票
        /// </summary>
        public const string OrdinaryInvoice = "04";

        /// <summary>
        /// 10电子发票(普通发票)
        /// </summary>
        public const string EInvoice = "10";
        /// <summary>
        /// 32电子发票(增值税专用发票)
        /// </summary>
        public const string AllEInvoice = "32";

        /// <summary>
        /// 11卷票
        /// </summary>
        public const string RollInvoice = "11";

        /// <summary>
        /// 14过路过桥费发票
        /// </summary>
        public const string TollInvoice = "14";
        /// <summary>
        /// 15二手车卖出发票
        /// </summary>
        public const string UsedVehicleInvoice = "15";
        /// <summary>
        /// 20电子发票(增值税专用发票)
        /// </summary>
        public const string ESpecialInvoice = "20";

        /// <summary>
        /// 31电子发票(普通发票)
        /// </summary>
        public const string AllESpecialInvoice = "31";

        /// <summary>
        /// 898定额发票
        /// </summary>
        public const string QuotaInvoice = "898";

        /// <summary>
        /// 899财政电子票据
        /// </summary>
        public const string FinanceTicket = "899";

        /// <summary>
        /// 900火车
        /// </summary>
        public const string TrainInvoice = "900";

        /// <summary>
        /// 901出租
        /// </summary>
        public const string TaxiInvoice = "901";

        /// <summary>
        /// 902飞机
        /// </summary>
        public const string PlaneInvoice = "902";

        /// <summary>
        /// 903通用机打发票
        /// </summary>
        public static string MachineInvoice = "903";

        /// <summary>
        /// 999其他
        /// </summary>
        public const string OtherInvoice = "999";
        /// <summary>
        /// 998其他
        /// </summary>
        public const string DefaultInvoice = "998";


        /// <summary>
        /// 纸质发票
        /// </summary>
        public const string PaperCategory = "纸质发票";

        /// <summary>
        /// 电子发票
        /// </summary>
        public const string ElectronicCategory = "电子发票";


        /// <summary>
        /// 是否纸质发票[1-纸质发票 2-电子发票]
        /// </summary>
        public const string PaperCategoryType = "1";
        /// <summary>
        /// Values used in InvoiceCategoryType. The default constructor sets PaperCategoryType, so
        /// an entry is paper unless it sets ElectronicCategoryType.
        /// </summary>
        public const string ElectronicCategoryType = "2";

        /// <summary>
        /// 发票类型Code
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 发票类型名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 发票类型是自定义录入
        /// </summary>
        public bool IsCustom { get; set; }

        /// <summary>
        ///     发票类型不能验证
        /// </summary>
        public bool CannotValidate { get; set; }

        /// <summary>
        /// 总价是否必填
        /// </summary>
        public bool MustTotalPrice { get; set; }

        /// <summary>
        /// 校验码是否必填
        /// </summary>
        public bool MustCheckCode { get; set; }

        /// <summary>
        /// 是否支持该票种
        /// </summary>
        public bool IsSupport { get; set; }
        /// <summary>
        /// 发票类型：[10电子发票(普通发票),20电子发票(增值税专用发票),31/32全电发票,899财政电子票据]其他为纸质,默认为纸质发票
        /// <see cref="InvoiceCategory.PaperCategoryType" />
        /// </summary>
        public string InvoiceCategoryType { get; set; }
        /// <summary>
        /// True only when an entry with this code exists and has IsSupport set. An unknown or null
        /// code gives false.
        /// </summary>
        public static bool IsSupportInvoiceCategory(string code)
        {
            return AllCates.FirstOrDefault(o => o.Code == code && o.IsSupport) != null;
        }



        /// <summary>
        /// Lookups take the first entry whose Code matches, so entry order decides the result if a
        /// code is ever added twice. IsSupport defaults to true, and only "111" and the
        /// PaperCategory entry switch it off. The last entry uses the text PaperCategory as its
        /// Code, not a numeric code.
        /// </summary>
        public static readonly List<InvoiceCategory> AllCates = new List<InvoiceCategory>()
        {
            new InvoiceCategory(SpecialInvoice,"增值税专用发票") { MustTotalPrice=true },
            new InvoiceCategory(ESpecialInvoice,"增值税电子专用发票") { MustTotalPrice=true , InvoiceCategoryType=ElectronicCategoryType },
            new InvoiceCategory("02","货运运输业增值税专用发票"){ MustCheckCode=true },
            new InvoiceCategory(VehicleInvoice,"机动车销售统一发票"){ MustTotalPrice=true },
            new InvoiceCategory(OrdinaryInvoice,"增值税普通发票"){ MustCheckCode=true },
            new InvoiceCategory(EInvoice,"增值税电子发票"){ MustCheckCode=true  , InvoiceCategoryType=ElectronicCategoryType  },
            new InvoiceCategory(RollInvoice,"增值税普通发票（卷式）"){ MustCheckCode=true },
            new InvoiceCategory(TollInvoice,"增值税普通发票（通行费）"){ MustCheckCode=true },
            new InvoiceCategory(UsedVehicleInvoice,"二手车销售统一发票"){ MustTotalPrice=true },
            new InvoiceCategory(MachineInvoice,"通用机打发票",true),
            new InvoiceCategory(FinanceTicket,"财政电子票据",false){InvoiceCategoryType=ElectronicCategoryType},
            new InvoiceCategory(QuotaInvoice,"定额发票",true){CannotValidate=true},
            new InvoiceCategory(TrainInvoice,"火车票",true){CannotValidate=true},
            new InvoiceCategory(TaxiInvoice,"出租车发票",true){CannotValidate=true},
            new InvoiceCategory(PlaneInvoice,"航空客票行程单",true){CannotValidate=true},
            new InvoiceCategory("904","收据",true){CannotValidate=true},
            new InvoiceCategory("111","纸质发票",false){IsSupport=false},
            new InvoiceCategory(AllEInvoice,"全电票"){ IsSupport = true, InvoiceCategoryType=ElectronicCategoryType },
            new InvoiceCategory(AllESpecialInvoice,"全电票"){ IsSupport = true, InvoiceCategoryType=ElectronicCategoryType },
            new InvoiceCategory(DefaultInvoice,"其它票据"){CannotValidate=true},
            new InvoiceCategory(OtherInvoice,"其它票据"){CannotValidate=true},
            new InvoiceCategory(PaperCategory,PaperCategory,false){IsSupport=false,CannotValidate=true}
        };

        /// <summary>
        /// Every constructor chains to this one, so IsSupport=true and a paper category type apply
        /// unless an initializer overrides them.
        /// </summary>
        public InvoiceCategory() 
        { 
            IsSupport = true;
            InvoiceCategoryType = PaperCategoryType;
        }
        public InvoiceCategory(string code, string name) : this(code, name, false) { }
        /// <summary>
        /// The two-argument constructor passes isCustom=false. Only entries built with true count
        /// as custom in IsCustomInvoiceCategory.
        /// </summary>
        public InvoiceCategory(string code, string name, bool isCustom) : this()
        {
            Code = code;
            Name = name;
            IsCustom = isCustom;
        }


        public static string Receipt = "904";

        public static string GeneralEInvoice = "906";

        /// <summary>
        /// 监测发票是否必填总金额
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsMustTotalPrice(string code)
        {
            // True only when the code is listed and MustTotalPrice is set. In AllCates those codes
            // are 01, 20, 03 and 15.
            return AllCates.FirstOrDefault(o => o.Code == code && o.MustTotalPrice) != null;
        }

        /// <summary>
        /// 校验总金额
        /// </summary>
        /// <param name="code"></param>
        /// <param name="totalPrixe"></param>
        /// <returns></returns>
        public static bool ValidateTotalPrice(string code, decimal totalPrixe)
        {
            // Rejects only the combination of a required total and a total of exactly 0. Negative
            // totals and unlisted codes pass. For example, ("01", 0) gives false, and ("04", 0)
            // gives true.
            if (AllCates.FirstOrDefault(o => o.Code == code && o.MustTotalPrice) != null && totalPrixe == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 判断发票类型是否必填校验码
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsMustCheckCode(string code)
        {
            return AllCates.FirstOrDefault(o => o.Code == code && o.MustCheckCode) != null;
        }

        /// <summary>
        /// 校验校验码
        /// </summary>
        /// <param name="code"></param>
        /// <param name="checkCode"></param>
        /// <returns></returns>
        public static bool ValidateCheckCode(string code, string checkCode)
        {
            // Both null and empty count as missing here. A whitespace-only check code still
            // passes.
            if (AllCates.FirstOrDefault(o => o.Code == code && o.MustCheckCode) != null && string.IsNullOrEmpty(checkCode))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     发票类型是自定义录入
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsCustomInvoiceCategory(string code)
        {
            return AllCates.FirstOrDefault(o => o.Code == code && o.IsCustom) != null;
        }

        /// <summary>
        ///     发票类型不能验
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsCannotValidate(string code)
        {
            return AllCates.FirstOrDefault(o => o.Code == code && o.CannotValidate) != null;
        }

        /// <summary>
        /// Null, empty or whitespace input, and any code not in AllCates, all map to the same
        /// default name.
        /// </summary>
        public static string GetInvoiceCategoryByKey(string code)
        {
            var defaultCategory = "其他发票";
            if (string.IsNullOrWhiteSpace(code))
            {
                return defaultCategory;
            }

            var category = AllCates.FirstOrDefault(o => o.Code == code);
            if (category != null)
            {
                return category.Name;
            }

            return defaultCategory;
        }

        //是否财政电子票据
        public static bool IsFinanceTicket(string barcode)
        {
            if (barcode == null)
            {
                return false;
            }

            // Prefix match only. The rest of the barcode is not examined, and null gives false.
            return barcode.StartsWith("CZ-EI-00,1.0.0,");
        }

        /// <summary>
        /// 判断是否为电子发票
        /// </summary>
        /// <param name="invoiceCategoryCode"></param>
        /// <returns></returns>
        public static bool IsElectronic(string invoiceCategoryCode)
        {
            // An unknown code gives an empty type, which never equals ElectronicCategoryType, so
            // unknown codes count as non-electronic.
            var categeoryType = GetInvoiceCategoryType(invoiceCategoryCode);
            return categeoryType == ElectronicCategoryType;
        }

        /// <summary>
        /// 获取发票类型是纸质发票还是电子发票
        /// </summary>
        /// <param name="invoiceCategoryCode"></param>
        /// <returns></returns>
        public static string GetInvoiceCategoryType(string invoiceCategoryCode)
        {
            var model = AllCates.FirstOrDefault(o => o.Code == invoiceCategoryCode);
            if (model != null)
            {
                return model.InvoiceCategoryType;
            }
            // Empty string, not PaperCategoryType, for unknown codes. Callers can tell "not
            // listed" apart from "paper".
            return string.Empty;
        }
    }
}
