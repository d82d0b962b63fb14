/*
 * Turns an already fetched JSON verification reply into an InvoiceQueryResult. QueryInvoice
 * records the request parameters, wraps the reply in a BaseResponse and checks the result code
 * inside it. A failing code is mapped to a message and an InvoiceValidateCode; a success hands the
 * same JSON to QuerySuccess. QuerySuccess splits InvoiceContent on "≡", picks a positional parser
 * by invoice category, sets the status from the void flag, and calls ParseInvoiceProducts for line
 * items. AmountFormat, DateTimeFormat and GetRate normalise the raw strings, and exceptions raised
 * while parsing end in the catch of QueryInvoice.
 */
using InvoiceVerify.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DataBrowser.Invoice
{
    /// <summary>
    /// Envelope that QueryInvoice builds locally around the deserialized reply and then serializes
    /// into InvoiceQueryResult.Response; Data stays null when the reply deserializes to null.
    /// </summary>
    internal class BaseResponse<T>
    {
        /// <summary>
        /// 1000:成功，1001:异常，2000:二次校验调用失败、1000+查询失败码，比如1002
        /// </summary>
        public int ResCode { get; set; }
        /// <summary>
        /// 消息
        /// </summary>
        public string Msg { get; set; }
        /// <summary>
        /// 返回的数据对象
        /// </summary>
        public T? Data { get; set; }
    }

    /// <summary>
    /// Shape of the verification reply: Newtonsoft maps the JSON keys key1 to key15 onto these
    /// properties, so a property can be renamed as long as its JsonProperty name stays the same.
    /// QueryInvoice reads ResCode, QuerySuccess splits InvoiceContent and copies InvoiceComment,
    /// and ParseInvoiceProducts splits InvoiceProductContent.
    /// </summary>
    public class VatQueryBase
    {
        /// <summary>
        /// 177;返回结果代码
        /// 返回结果代码定义（result_code.txt）
        /// 000: 无可用资源
        /// 001: 成功——查验成功
        /// 002: 超过该张发票当日查验次数
        /// 003: 请求次数过于频繁
        /// 004: 服务器错误
        /// 005: 请求不合法
        /// 006: 参数填写错误
        /// 007: 验证码获取失败
        /// 008: 验证码填写错误
        /// 009: 未查到此发票
        /// 010: 验证码校验次数超过限制
        /// 015: 请求接口微服务调用异常
        ///	016: 子流程是验证码，且过于频繁
        /// 020: 验证码次数过于频繁
        /// 888：必填参数为空
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key1")]
        public string ResCode { get; set; }
        /// <summary>
        /// 280;返回的发票数据
        /// 返回数据格式说明（result.txt）：
        /// 格式一（普票）：发票基本信息▄发票备注信息█发票明细信息
        /// 格式二（专票）：发票基本信息
        /// 格式三（全电普票）：发票基本信息▄发票备注信息█发票明细信息
        /// 格式四（卷票）：发票基本信息
        /// 发票基本信息：开票日期≡校验码≡收款人≡复核人≡开票人≡开票单位名称≡开票单位纳税人识别号≡开票单位地址、电话≡
        ///                            开票单位开户行及账号≡机器编号≡密码区 ≡▄开票单位盖章（购货单位名称≡购货单位纳税人识别号≡
        ///                            购货单位地址、电话≡购货单位开户行及账号）≡金额（不含税）≡税额≡价税合计（大写）≡
        ///                            价税合计（小写）≡备注≡印刷号码≡作废标识█密码区
        /// 发票备注信息：（发票备注信息从 开票人 后添加）
        /// 发票明细信息：明细：服务名称≡规格型号≡单位≡数量≡单价≡金额（不含税）≡税率≡金额（含税）▄服务名称≡规格型号≡单位≡
        ///                                 数量≡单价≡金额（不含税）≡税率≡金额（含税）▄服务名称≡规格型号≡单位≡数量≡单价≡金额（不含税）≡
        ///                                 税率≡金额（含税）
        /// 格式五（通行费发票）：开票日期≡开票单位名称≡开票单位纳税人识别号≡开票单位地址、电话≡开票单位开户行及账号≡购货单位名称≡
        /// 购货单位纳税人识别号≡购货单位地址、电话≡购货单位开户行及账号≡校验码≡制票人≡密码区 █金额（不含税）≡税额≡机器编号≡
        /// 价税合计（小写）≡备注█密码有效区█▄收费项目█票据种类█起始日期█终止日期█单位█数量█费率█金额（不含税）█税额█备注█▎
        /// 省略其它收费项目合计▄收费项目█票据种类█起始日期█终止日期█单位█数量█费率█金额（不含税）█税额█备注▎省略其它收费项目合计▄收费项目█
        /// 票据种类█起始日期█终止日期█单位█数量█费率█金额（不含税）█税额█备注▎省略其它收费项目合计
        /// 格式六（小额零星发票和二手车销售统一发票）：开票日期≡机打代码≡收款人≡复核人≡开票人≡销售方识别号≡销售方名称≡销售方地址≡
        /// 销售方电话≡销售方开户银行≡销售方账号≡购买方名称≡购买方地址≡购买方电话≡购买方开户银行≡购买方账号≡金额≡税率≡税额≡
        /// 价税合计（小写）≡二手车登记证号≡二手车车牌照号≡二手车车辆类型≡二手车车辆品牌型号≡二手车车辆技术参数≡二手车原发票号码≡
        /// 二手车原发票开票日期≡二手车原发票金额≡二手车评估证明单编号≡二手车车辆识别代码/车架号码≡二手车车辆发动机号码≡
        /// 二手车发票代码≡二手车转入地车辆管理所名称≡作废标识(1:可用,2:作废,3:冲红,7:全电作废,8:全电冲红已开具红票)＝备注█密码区
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key2")]
        public string InvoiceContent { get; set; }
        /// <summary>
        /// 详细信息 收费项目：app_item_name收费项目; dt_ticket_type票据种类; item_start_date起始日期;
        ///   item_end_date终止日期; sale_obj_unit单位; num数量; tax_rate费率; amt金额; tax_amt税额;
        ///   remark备注; summaryunitprice_summary合计
        ///   例子：  收费项目 █ 票据种类 █ 起始日期 █终止日期 █单位 █ 数量 █费率█金额（不含税）█税额█备注 ▎省略其它收费项目合计"
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key3")]
        public string InvoiceProductContent { get; set; }
        /// <summary>
        /// 179;返回结果备注
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key4")]
        public string InvoiceComment { get; set; }
        /// <summary>
        /// 178;查验次数
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key5")]
        public string Key5 { get; set; }
        #region 以下重要
        /// <summary>
        /// 172;Token
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key11")]
        public string Key11 { get; set; }
        /// <summary>
        /// 173;Nonce
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key12")]
        public string Key12 { get; set; }
        /// <summary>
        /// 174;uuid
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key13")]
        public string Key13 { get; set; }
        /// <summary>
        /// 175;webSocket地址
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key14")]
        public object Key14 { get; set; }
        /// <summary>
        /// 176;轮询地址
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key15")]
        public string Key15 { get; set; }
        #endregion
    }

    /// <summary>
    /// Holds no fields, so every method depends only on its arguments. QueryInvoice is the main
    /// entry point, and QuerySuccess is public as well.
    /// </summary>
    public class InvoiceHandler
    {
        /// <summary>
        /// Keeps only the last six characters of the check code, which is the value sent as
        /// f_checkCode. For "ABCDEFGH", Length - 6 = 2, so Substring(2) gives "CDEFGH". Null, empty
        /// and shorter values are returned unchanged, so Substring never receives a negative index.
        /// </summary>
        public static string GetFCheckCode(string invoiceCheckCode)
        {
            if (string.IsNullOrEmpty(invoiceCheckCode) || invoiceCheckCode.Length < 6) return invoiceCheckCode;
            return invoiceCheckCode.Substring(invoiceCheckCode.Length - 6);
        }

        /// <summary>
        /// Contacts no service: content must already hold the JSON reply. invoiceDate and
        /// totalPrice are only written into the recorded request, and invoiceCode, invoiceNumber
        /// and invoiceCategory are also copied onto the parsed invoice. The method contains no
        /// await, so it runs synchronously and returns an already completed task.
        /// </summary>
        public async Task<InvoiceQueryResult> QueryInvoice(string invoiceCode, string invoiceNumber, string invoiceDate, string invoiceCategory,
                decimal totalPrice, string invoiceCheckCode, string content)
        {
            // Created first so that every exit, including the catch, returns this same object with
            // whatever fields were filled before that exit.
            var instance = new InvoiceQueryResult();
            // The anonymous object's property names become the JSON keys of the recorded request.
            // totalPrice is formatted with the invariant culture, so the decimal separator is
            // always a dot; for example, 1234.5m gives "1234.5" on any machine.
            var param = new
            {
                invoice_code = invoiceCode,
                invoice_no = invoiceNumber,
                invoice_date = invoiceDate,
                dtype = invoiceCategory,
                f_checkCode = GetFCheckCode(invoiceCheckCode),
                total_price = totalPrice.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            instance.SourceRequest = JsonConvert.SerializeObject(param);
            instance.Request = JsonConvert.SerializeObject(param);
            instance.RequestUrl = "";
            try
            {
                // The envelope's own code is set to success here, so the first check below stops
                // only on a null Data. Malformed JSON makes DeserializeObject throw, and that
                // lands in the catch with ResCode "1001".
                var resObject = new BaseResponse<VatQueryBase>
                {
                    ResCode = ResCode.Success,
                    Msg = "查询成功",
                    Data = JsonConvert.DeserializeObject<VatQueryBase>(content)
                };
                // Response holds the serialized envelope, not the raw text; the raw text is stored
                // in ResContent only after the inner code proves to be a success.
                instance.Response = JsonConvert.SerializeObject(resObject);

                // Set before the checks so that an early return still carries a code; the later
                // branches overwrite it with the vendor code or "1000".
                instance.ResCode = resObject.ResCode.ToString();
                // Data is null when content deserializes to null, as with the JSON literal null.
                // The method then returns without touching IsSuccess, Invoice or ValidateCode.
                if (resObject.ResCode != ResCode.Success || resObject.Data == null)
                {
                    return instance;
                }
                // The inner code is compared as a string, so "001" matches Success but "1" does
                // not.
                if (resObject.Data.ResCode != VatQueryResCode.Success)
                {
                    // The raw vendor code, for example "009", replaces the envelope code. Its text
                    // comes from GetResCodeMessage and its category from GetErrorCode.
                    instance.ResCode = resObject.Data.ResCode;
                    instance.ResMsg = VatQueryResCode.GetResCodeMessage(resObject.Data.ResCode);
                    instance.ValidateCode = VatQueryResCode.GetErrorCode(resObject.Data.ResCode);
                    // Only for the two all-electronic categories is a parameter error explicitly
                    // marked as a failure. That error is code "006", which GetErrorCode turns into
                    // IncorrectCheckCode. In every other failing case, IsSuccess stays as
                    // InvoiceQueryResult initialises it.
                    if (invoiceCategory == InvoiceCategory.AllESpecialInvoice || invoiceCategory == InvoiceCategory.AllEInvoice)
                    {
                        if (instance.ValidateCode == InvoiceValidateCode.IncorrectCheckCode)
                        {
                            instance.IsSuccess = false;
                        }
                    }
                    return instance;
                }
                instance.ResContent = content;
                // QuerySuccess deserializes content a second time. It returns null for a category
                // it has no case for; nothing below then runs, and Invoice and IsSuccess keep
                // their earlier values.
                var result = QuerySuccess(invoiceCategory, content);
                if (result != null)
                {
                    // The number, code and category come from the caller's arguments, not from the
                    // parsed reply.
                    result.InvoiceNumber = invoiceNumber;
                    result.InvoiceCode = invoiceCode;
                    result.InvoiceCategory = invoiceCategory;
                    // 作废发票不保存
                    if (result.Remark == "2")
                    {
                        // Remark holds the void flag copied by QuerySuccess. A flag of "2" still
                        // yields a parsed invoice but a failed result; every other flag, including
                        // "3", "7" and "8", counts as success here.
                        instance.IsSuccess = false;
                    }
                    else
                    {
                        instance.IsSuccess = true;
                    }
                    instance.Invoice = result;
                    // ValidateCode comes from the flag mapping in QuerySuccess, so a red-entry or
                    // unknown status shows up here even though IsSuccess is true.
                    instance.ValidateCode = result.ValidateCode;
                    instance.ResCode = "1000";
                }
            }
            catch (Exception ex)
            {
                // Catches any exception from deserializing or parsing. Examples are an
                // IndexOutOfRangeException when InvoiceContent has fewer fields than a parser
                // reads, or a NullReferenceException when InvoiceContent is absent. Response is
                // replaced by the exception message, so the serialized envelope is lost.
                instance.IsSuccess = false;
                instance.ValidateCode = InvoiceValidateCode.QueryException;
                instance.ResCode = "1001";
                instance.Response = ex.Message;
            }

            return instance;
        }

        /// <summary>
        /// Expects content to be a successful reply whose InvoiceContent is present. Every parser
        /// indexes the split array directly, so the caller must catch exceptions, as QueryInvoice
        /// does.
        /// </summary>
        public InvoiceQueryInfo? QuerySuccess(string invoiceCategory, string content)
        {
            InvoiceQueryInfo? invoiceInfo = null;
            var jsonObject = JsonConvert.DeserializeObject<VatQueryBase>(content)!;
            var invoiceRemark = "-1";
            // StringSplitOptions.None keeps empty fields, so every value stays at a fixed index:
            // "a≡≡c" splits into "a", "" and "c", and "c" is still at index 2. None of the parsers
            // read index 0.
            var contents = jsonObject.InvoiceContent.Split("≡", StringSplitOptions.None);
            // Each case picks the parser for the category's layout and the index where that layout
            // carries the void flag. The flag is at 17 for special, electronic special, ordinary
            // and all-electronic special invoices; at 16 for all-electronic, electronic and toll
            // invoices; at 13 for roll invoices; and at 28 for both vehicle kinds.
            switch (invoiceCategory)
            {
                // 专票
                case InvoiceCategory.SpecialInvoice:
                    {
                        invoiceInfo = ParseSpecialInvoiceQuery(contents);
                        // The flag is kept twice: invoiceRemark drives the status switch below,
                        // and Remark lets QueryInvoice recognise a voided invoice.
                        invoiceRemark = contents[17];
                        invoiceInfo.Remark = contents[17];
                    }
                    break;
                // 专票电子发票（增值税专用发票）
                case InvoiceCategory.ESpecialInvoice:
                    {
                        invoiceInfo = ParseSpecialInvoiceQuery(contents);
                        invoiceRemark = contents[17];
                        invoiceInfo.Remark = contents[17];
                    }
                    break;
                // 全电发票(普通发票)
                case InvoiceCategory.AllEInvoice:
                    {
                        // All-electronic invoices have their own parser, which decides from a
                        // field's length which total includes tax.
                        invoiceInfo = ParseAllEInvoiceQuery(contents);
                        invoiceRemark = contents[16];
                        invoiceInfo.Remark = contents[16];
                    }
                    break;
                // 全电发票(专用发票)
                case InvoiceCategory.AllESpecialInvoice:
                    {
                        invoiceInfo = ParseAllESpecialInvoiceQuery(contents);
                        invoiceRemark = contents[17];
                        invoiceInfo.Remark = contents[17];
                    }
                    break;
                // 机动车发票
                case InvoiceCategory.VehicleInvoice:
                    {
                        invoiceInfo = ParseVehicleInvoice(contents);
                        invoiceRemark = contents[28];
                        invoiceInfo.Remark = contents[28];
                    }
                    break;
                // 普票
                case InvoiceCategory.OrdinaryInvoice:
                    {
                        invoiceInfo = ParseOrdinaryInvoiceQuery(contents);
                        invoiceRemark = contents[17];
                        invoiceInfo.Remark = contents[17];
                    }
                    break;
                // 数电发票（增值税普通发票）
                case InvoiceCategory.EInvoice:
                    {
                        invoiceInfo = ParseEInvoiceQuery(contents);
                        invoiceRemark = contents[16];
                        invoiceInfo.Remark = contents[16];
                    }
                    break;
                // 卷票
                case InvoiceCategory.RollInvoice:
                    {
                        invoiceInfo = ParseRollInvoiceQuery(contents);
                        invoiceRemark = contents[13];
                        invoiceInfo.Remark = contents[13];
                    }
                    break;
                // 路桥票
                case InvoiceCategory.TollInvoice:
                    {
                        invoiceInfo = ParseTollInvoiceQuery(contents);
                        invoiceRemark = contents[16];
                        invoiceInfo.Remark = contents[16];
                    }
                    break;
                // 二手车
                case InvoiceCategory.UsedVehicleInvoice:
                    invoiceInfo = ParseUsedVehicleInvoiceQuery(contents);
                    invoiceRemark = contents[28];
                    invoiceInfo.Remark = contents[28];
                    break;
            }

            // Null here only when invoiceCategory matched no case above, because every parser
            // returns a new object.
            if (invoiceInfo == null)
            {
                return null;
            }


            // 1:可用,2:作废,3:冲红,7:全电作废,8:全电冲红已开具红票
            switch (invoiceRemark)
            {
                // "1" is usable as the comment above says; "0" is treated as valid too.
                case "0":
                case "1":
                    invoiceInfo.ValidateCode = InvoiceValidateCode.Success;
                    invoiceInfo.InvoiceStatus = InvoiceSelfStatus.Success;
                    break;
                // These flags leave Remark other than "2", so QueryInvoice still reports IsSuccess
                // true; only ValidateCode and InvoiceStatus tell the caller that the invoice was
                // red-entered.
                case "3":
                case "8":
                case "7":
                    invoiceInfo.ValidateCode = InvoiceValidateCode.InvoiceIsRedEntry;
                    invoiceInfo.InvoiceStatus = InvoiceSelfStatus.InvoiceIssueScarletteenStuff;
                    break;
                // 作废
                case "2":
                    // A voided invoice gets QueryNotFound as its validation code and
                    // InvalidInvoice as its status. QueryInvoice also sees Remark "2" and marks
                    // the result as failed.
                    invoiceInfo.ValidateCode = InvoiceValidateCode.QueryNotFound;
                    invoiceInfo.InvoiceStatus = InvoiceSelfStatus.InvalidInvoice;
                    break;
                default:
                    // 查验未返回或者发生异常时显示暂无
                    invoiceInfo.ValidateCode = InvoiceValidateCode.Unknown;
                    invoiceInfo.InvoiceStatus = InvoiceSelfStatus.Unknown;
                    break;
            }

            // An empty or missing reply comment leaves InvoiceComment as the parser left it.
            if (!string.IsNullOrEmpty(jsonObject.InvoiceComment))
            {
                invoiceInfo.InvoiceComment = jsonObject.InvoiceComment;
            }

            // Product parsing takes the category again because column layouts differ between
            // categories. BuyContent is the first item's name, or null when the list is empty,
            // because FirstOrDefault then returns null.
            invoiceInfo.InvoiceProducts = ParseInvoiceProducts(invoiceCategory, jsonObject.InvoiceProductContent);
            invoiceInfo.BuyContent = invoiceInfo.InvoiceProducts?.FirstOrDefault()?.Name;
            invoiceInfo.Name = invoiceInfo.SellerCompany;
            return invoiceInfo;
        }

        /// <summary>
        /// 开票日期≡机打代码≡机打号码≡开票人 ≡ -销方信息（销售方识别号≡销售方名称≡销售方地址≡销售方电话≡销售方开户银行≡销售方账号）≡ -购方信息（购买方名称≡购买方地址≡购买方电话≡购买方开户银行≡购买方账号）
        /// ≡ -二手车销售信息（二手车登记证号≡二手车车牌照号≡二手车车辆类型≡二手车车辆品牌型号≡二手车车辆技术参数≡二手车原发票号码≡二手车原发票开票日期≡二手车原发票金额≡二手车评估证明单编号≡二手车车辆识别代码/车架号码≡二手车车辆发动机号码≡二手车发票代码≡二手车转入地车辆管理所名称）≡备注信息（作废标识（1:可用,2:作废,3:冲红,7:全电作废,8:全电冲红已开具红票）＝销方信息：备注）█密码区信息
        /// </summary>
        private InvoiceQueryInfo ParseUsedVehicleInvoiceQuery(string[] contents)
        {
            // 开票日期, 机打代码, 机打号码, 开票人, 购买方名称, 购买方识别号, 购买方地址, 购买方电话, 二手车登记证号, 二手车车牌照号, 二手车车辆类型,
            // 二手车车辆发动机号码, 二手车车辆品牌型号, 二手车车辆技术参数, 二手车原发票号码, 二手车原发票开票日期, 二手车原发票金额, 二手车发票代码,
            // 二手车转入地车辆管理所名称, 销方机构名称, 销方识别号, 销方地址, 销方电话, 备注（作废标识（1:可用,2:作废,3:冲红,7:全电作废,8:全电冲红已开具红票）＝销方信息：备注）,
            // 密码区
            return new InvoiceQueryInfo
            {
                InvoiceDate = DateTimeFormat(contents[1]),
                MachineCode = contents[2],
                BuyerCompany = contents[3],
                BuyerTaxCode = contents[4],
                BuyerAddress = contents[5],
                BuyerTelephone = contents[6],
                UsedVehicleDetail = new UsedVehicleDetail()
                {
                    LicensePlate = contents[7],
                    RegistrationNumber = contents[8],
                    CarType = contents[9],
                    VehicleIdentificationCode = contents[11],
                    BrankNumber = contents[12],
                    TransferVehicleManagement = contents[13],
                    MarketCompany = contents[23],
                    MarketTaxCode = contents[24],
                    MarketAddress = contents[25],
                    MarketBankAccount = contents[26],
                    MarketTelephone = contents[27]
                },
                Amount = AmountFormat(contents[10]),
                TotalPrice = AmountFormat(contents[10]),
                InvoiceCompany = contents[14],
                TaxpayerCode = contents[15],
                SellerAddress = contents[16],
                SellerTelephone = contents[17]
            };
        }

        /// <summary>
        /// Reads a toll layout by position: seller fields at 2 to 5, buyer fields at 6 to 9, check
        /// code at 10, amounts at 11, 12 and 15, and machine code at 14. Index 13 is not read.
        /// QuerySuccess then reads the flag at 16, so at least 17 fields are needed.
        /// </summary>
        private InvoiceQueryInfo? ParseTollInvoiceQuery(string[] contents)
        {
            return new InvoiceQueryInfo
            {
                InvoiceDate = DateTimeFormat(contents[1]),
                InvoiceCompany = contents[2],
                TaxpayerCode = contents[3],
                Contact = contents[4],
                BankAccount = contents[5],
                BuyerCompany = contents[6],
                BuyerTaxCode = contents[7],
                BuyerContact = contents[8],
                BuyerBankAccount = contents[9],
                InvoiceCheckCode = contents[10],
                TotalTaxPrice = AmountFormat(contents[11]),
                Amount = AmountFormat(contents[12]),
                MachineCode = contents[14],
                TotalPrice = AmountFormat(contents[15]),
            };
        }

        /// <summary>
        /// Contact and BankAccount each join two fields with a space. For example, "A" at 19 and
        /// "B" at 16 give "A B", while SellerAddress and SellerTelephone keep those two fields
        /// separately. DutyPaidNumber, CommodityInspectionNumber and ImportationNumber are set to
        /// empty strings. TaxOfficeName reads index 29, so at least 30 fields are needed.
        /// </summary>
        private InvoiceQueryInfo? ParseVehicleInvoice(string[] contents)
        {
            return new InvoiceQueryInfo
            {
                InvoiceDate = DateTimeFormat(contents[1]),
                MachineCode = contents[2],
                BuyerCompany = contents[3],
                BuyerTaxCode = contents[5],
                VehicleDetail = new VehicleDetail()
                {
                    IDCode = contents[4],
                    CarType = contents[6],
                    BrankNumber = contents[7],
                    Origin = contents[8],
                    CertificateNumber = contents[9],
                    EngineCode = contents[12],
                    VehicleIdentificationCode = contents[13],
                    TaxOfficeCode = contents[23],
                    Tonnage = contents[26],
                    SeatingCapacity = contents[27],
                    TaxOfficeName = contents[29],
                    DutyPaidNumber = "",
                    CommodityInspectionNumber = "",
                    ImportationNumber = ""
                },
                TotalPrice = AmountFormat(contents[10]),
                InvoiceCompany = contents[15],
                Contact = contents[19] + " " + contents[16],
                SellerAddress = contents[19],
                SellerTelephone = contents[16],
                TaxpayerCode = contents[17],
                BankAccount = contents[20] + " " + contents[18],
                TotalTaxPrice = AmountFormat(contents[22]),
                Amount = AmountFormat(contents[24])
            };
        }

        /// <summary>
        /// The buyer block comes before the seller block here (buyer at 2 to 5, seller at 6 to 9),
        /// the reverse of the ordinary and electronic layouts. Indices 13 and 15 are not read. With
        /// the flag at 17, at least 18 fields are needed.
        /// </summary>
        private InvoiceQueryInfo? ParseSpecialInvoiceQuery(string[] contents)
        {
            return new InvoiceQueryInfo
            {
                InvoiceDate = DateTimeFormat(contents[1]),
                BuyerCompany = contents[2],
                BuyerTaxCode = contents[3],
                BuyerContact = contents[4],
                BuyerBankAccount = contents[5],
                InvoiceCompany = contents[6],
                TaxpayerCode = contents[7],
                Contact = contents[8],
                BankAccount = contents[9],
                TotalPrice = AmountFormat(contents[10]),
                TotalTaxPrice = AmountFormat(contents[11]),
                Amount = AmountFormat(contents[12]),
                MachineCode = contents[14],
                InvoiceCheckCode = contents[16],
            };
        }

        /// <summary>
        /// Uses the same positions as ParseSpecialInvoiceQuery for indices 1 to 12, but reads
        /// neither a machine code nor a check code.
        /// </summary>
        private InvoiceQueryInfo? ParseAllESpecialInvoiceQuery(string[] contents)
        {
            return new InvoiceQueryInfo
            {
                InvoiceDate = DateTimeFormat(contents[1]),
                BuyerCompany = contents[2],
                BuyerTaxCode = contents[3],
                BuyerContact = contents[4],
                BuyerBankAccount = contents[5],
                InvoiceCompany = contents[6],
                TaxpayerCode = contents[7],
                Contact = contents[8],
                BankAccount = contents[9],
                TotalPrice = AmountFormat(contents[10]),
                TotalTaxPrice = AmountFormat(contents[11]),
                Amount = AmountFormat(contents[12]),
            };
        }

        private InvoiceQueryInfo? ParseAllEInvoiceQuery(string[] contents)
        {
            var invoiceInfo = new InvoiceQueryInfo
            {
                InvoiceDate = DateTimeFormat(contents[1]),
                InvoiceCompany = contents[2],
                TaxpayerCode = contents[3],
                Contact = contents[4],
                BankAccount = contents[5],
                BuyerCompany = contents[6],
                BuyerTaxCode = contents[7],
                BuyerContact = contents[8],
                BuyerBankAccount = contents[9],
            };
            // Example: "1234.56" at index 10 is 7 characters long, so it is taken as TotalPrice
            // and index 15 as TotalTaxPrice. An empty value, or one of 11 or more characters,
            // swaps the roles: TotalTaxPrice is read from 11 and TotalPrice from 15. Amount comes
            // from 12 in both cases.
            var totalPriceData = contents[10];
            //查验返回总金额无法区分含税或者不含税的情况下，根据总金额字段长度判断
            if (string.IsNullOrEmpty(totalPriceData) || totalPriceData.Length > 10)
            {
                invoiceInfo.TotalTaxPrice = AmountFormat(contents[11]);
                invoiceInfo.TotalPrice = AmountFormat(contents[15]);
            }
            else
            {
                invoiceInfo.TotalPrice = AmountFormat(contents[10]);
                invoiceInfo.TotalTaxPrice = AmountFormat(contents[15]);
            }
            invoiceInfo.Amount = AmountFormat(contents[12]);
            return invoiceInfo;
        }

        /// <summary>
        /// Roll invoices have a short layout: only indices 1 to 6, 8 and 10 are read. QuerySuccess
        /// reads the flag at 13, so at least 14 fields are needed.
        /// </summary>
        private InvoiceQueryInfo? ParseRollInvoiceQuery(string[] contents)
        {
            return new InvoiceQueryInfo
            {
                InvoiceDate = DateTimeFormat(contents[1]),
                InvoiceCompany = contents[2],
                TaxpayerCode = contents[3],
                BuyerCompany = contents[4],
                BuyerTaxCode = contents[5],
                MachineCode = contents[6],
                Amount = AmountFormat(contents[8]),
                InvoiceCheckCode = contents[10],
            };
        }

        /// <summary>
        /// Parses with the current culture, then rounds to two places by formatting with "0.00" and
        /// parsing again. Under a culture whose decimal separator is a dot, "12.3456" becomes
        /// 12.35. Text that does not parse, including null or empty text, gives 0 because TryParse
        /// leaves amount at 0. Passing another format changes the precision; "0" gives whole
        /// numbers.
        /// </summary>
        private decimal AmountFormat(string value, string format = "0.00")
        {
            decimal.TryParse(value, out var amount);
            decimal.TryParse(amount.ToString(format), out amount);
            return amount;
        }

        /// <summary>
        /// Accepts only eight digits in yyyyMMdd order and returns that day at midnight in the form
        /// yyyy-MM-dd HH:mm:ss. Text that does not match, such as a date that already has dashes,
        /// leaves dateTime at DateTime.MinValue, which is then formatted the same way instead of
        /// being reported.
        /// </summary>
        private string DateTimeFormat(string value, string format = "yyyyMMdd")
        {
            DateTime.TryParseExact(value, format, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var dateTime);
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Reads seller fields at 2 to 5, buyer fields at 6 to 9, the check code at 10,
        /// TotalTaxPrice at 11, Amount at 12, MachineCode at 14 and TotalPrice at 16. QuerySuccess
        /// reads the flag at 17, so at least 18 fields are needed.
        /// </summary>
        private InvoiceQueryInfo ParseOrdinaryInvoiceQuery(string[] contents)
        {
            return new InvoiceQueryInfo
            {
                // 开票日期≡校验码≡收款人≡复核人≡开票人≡开票单位名称≡开票单位纳税人识别号≡开票单位地址、电话≡
                // 开票单位开户行及账号≡机器编号≡密码区 ≡▄开票单位盖章（购货单位名称≡购货单位纳税人识别号≡
                // 购货单位地址、电话≡购货单位开户行及账号）≡金额（不含税）≡税额≡价税合计（大写）≡
                // 价税合计（小写）≡备注≡印刷号码≡作废标识█密码区
                InvoiceDate = DateTimeFormat(contents[1]),
                InvoiceCompany = contents[2],
                TaxpayerCode = contents[3],
                Contact = contents[4],
                BankAccount = contents[5],
                BuyerCompany = contents[6],
                BuyerTaxCode = contents[7],
                BuyerContact = contents[8],
                BuyerBankAccount = contents[9],
                InvoiceCheckCode = contents[10],
                TotalTaxPrice = AmountFormat(contents[11]),
                Amount = AmountFormat(contents[12]),
                MachineCode = contents[14],
                TotalPrice = AmountFormat(contents[16]),
            };
        }

        /// <summary>
        /// Uses the same positions as ParseOrdinaryInvoiceQuery, except that TotalPrice comes from
        /// 15. QuerySuccess reads the flag at 16, so 17 fields are enough.
        /// </summary>
        private InvoiceQueryInfo? ParseEInvoiceQuery(string[] contents)
        {
            return new InvoiceQueryInfo
            {
                // 开票日期≡校验码≡ 收款人 ≡复核人≡开票人≡开票单位名称≡开票单位纳税人识别号≡开票单位地址、电话≡
                // 开票单位开户行及账号≡机器编号≡密码区信息█▄开票单位盖章≡购货单位名称≡购货单位纳税人识别号≡
                // 购货单位地址、电话≡购货单位开户行及账号≡金额（不含税）≡税额≡价税合计（大写）≡
                // 价税合计（小写）≡备注≡印刷号码≡作废标识█密码区
                InvoiceDate = DateTimeFormat(contents[1]),
                InvoiceCompany = contents[2],
                TaxpayerCode = contents[3],
                Contact = contents[4],
                BankAccount = contents[5],
                BuyerCompany = contents[6],
                BuyerTaxCode = contents[7],
                BuyerContact = contents[8],
                BuyerBankAccount = contents[9],
                InvoiceCheckCode = contents[10],
                TotalTaxPrice = AmountFormat(contents[11]),
                Amount = AmountFormat(contents[12]),
                MachineCode = contents[14],
                TotalPrice = AmountFormat(contents[15]),
            };
        }

        /// <summary>
        /// Splits product text on three levels: "▄" separates items, "▎" separates groups within an
        /// item, and "█" separates columns. For "A≡B≡C▄D≡E≡F" there is no "▎", so each item becomes
        /// one group such as "A█B█C" and then columns A, B, C. An item "X█Y▎Z█W" gives two groups
        /// of two columns each. Empty or null text returns an empty list, not null.
        /// </summary>
        private List<InvoiceProductInfo> ParseInvoiceProducts(string invoiceCategory, string productContent)
        {
            var products = new List<InvoiceProductInfo>();
            if (string.IsNullOrEmpty(productContent))
            {
                return products;
            }
            // 备注信息  █ 发票明细信息：明细：服务名称≡规格型号≡单位≡数量≡单价≡金额（不含税）≡税率≡金额（含税）▄服务名称≡规格型号
            // ≡单位≡数量≡单价≡金额（不含税）≡税率≡金额（含税）▄服务名称≡规格型号≡单位≡数量≡单价≡金额（不含税）≡税率≡金额（含税）
            var items = productContent.Split("▄", StringSplitOptions.None);
            foreach (var product in items)
            {
                // 发票明细信息
                var data = product.Split("▎", StringSplitOptions.None);
                // One piece means there was no "▎": the item's columns are separated by "≡"
                // instead of "█".
                if (data.Length <= 1)
                {
                    data = new[] { product.Replace("≡", "█") };
                }

                foreach (var group in data)
                {
                    var columns = group.Split("█", StringSplitOptions.None);

                    if (columns.Any())
                    {
                        // Categories 03 and 15 have no item parser and give an empty list; a short
                        // columns array throws IndexOutOfRangeException.
                        switch (invoiceCategory)
                        {
                            case InvoiceCategory.ESpecialInvoice:
                            case InvoiceCategory.SpecialInvoice:
                            case InvoiceCategory.AllESpecialInvoice:
                                // Special, electronic special and all-electronic special invoices
                                // share one column layout and parser.
                                products.Add(ParseSpecialInvoiceProducts(columns));
                                break;
                            case InvoiceCategory.OrdinaryInvoice:
                                products.Add(ParseOrdinaryInvoiceProducts(columns));
                                break;
                            case InvoiceCategory.AllEInvoice:
                            case InvoiceCategory.EInvoice:
                                products.Add(ParseEInvoiceProducts(columns));
                                break;
                            case InvoiceCategory.RollInvoice:
                                products.Add(ParseRollInvoiceProducts(columns));
                                break;
                            case InvoiceCategory.TollInvoice:
                                products.Add(ParseTollInvoiceProducts(columns));
                                break;
                        }
                    }
                }
            }
            return products;
        }

        /// <summary>
        /// Columns: 0 is the name, 1 and 2 fill BrankNumber and CarType, 3 and 4 are kept as raw
        /// strings without DateTimeFormat, and 5, 6 and 7 give amount, rate and tax. At least eight
        /// columns are needed.
        /// </summary>
        private InvoiceProductInfo ParseTollInvoiceProducts(string[] data)
        {
            return new InvoiceProductInfo
            {
                Name = data[0],
                BrankNumber = data[1],
                CarType = data[2],
                PassDateStart = data[3],
                PassDateEnd = data[4],
                Amount = AmountFormat(data[5]),
                TaxRate = GetRate(data[6]),
                TaxPrice = AmountFormat(data[7])
            };
        }

        /// <summary>
        /// 货物或应税劳务名称	规格型号	单位	数量	单价	金额	税率	税额
        /// </summary>
        private InvoiceProductInfo ParseSpecialInvoiceProducts(string[] data)
        {
            var result = new InvoiceProductInfo
            {
                Name = data[0],
                SpecModel = data[1],
                MeasureUnit = data[2],
            };

            // Qty is parsed directly rather than through AmountFormat, so it keeps all its
            // decimals: "0.333333" stays 0.333333, while a price of "1.234" becomes 1.23. A
            // quantity that does not parse becomes 0.
            decimal.TryParse(data[3], out decimal qty);
            result.Qty = qty;
            result.Price = AmountFormat(data[4]);
            result.Amount = AmountFormat(data[5]);
            result.TaxRate = GetRate(data[6]);
            result.TaxPrice = AmountFormat(data[7]);
            return result;
        }

        /// <summary>
        /// 货物或应税劳务名称	规格型号	单位	数量	单价	金额	税率	税额
        /// </summary>
        private InvoiceProductInfo ParseOrdinaryInvoiceProducts(string[] data)
        {
            // Uses the same column positions as ParseSpecialInvoiceProducts; only the order of
            // assignment differs.
            var result = new InvoiceProductInfo
            {
                Name = data[0],
                SpecModel = data[1],
                MeasureUnit = data[2],
                TaxRate = GetRate(data[6]),

                Amount = AmountFormat(data[5]),
                Price = AmountFormat(data[4])
            };
            decimal.TryParse(data[3], out decimal qty);
            result.Qty = qty;
            result.TaxPrice = AmountFormat(data[7]);
            return result;
        }

        /// <summary>
        /// Column handling is identical to ParseOrdinaryInvoiceProducts.
        /// </summary>
        private InvoiceProductInfo ParseEInvoiceProducts(string[] data)
        {
            var result = new InvoiceProductInfo
            {
                Name = data[0],
                SpecModel = data[1],
                MeasureUnit = data[2],
                TaxRate = GetRate(data[6]),

                Amount = AmountFormat(data[5]),
                Price = AmountFormat(data[4])
            };
            decimal.TryParse(data[3], out decimal qty);
            result.Qty = qty;
            result.TaxPrice = AmountFormat(data[7]);
            return result;
        }

        /// <summary>
        /// Price comes from column 2 and amount from column 3; columns 4 and 5 are not read.
        /// Columns 6 and 7 are read, so at least eight columns are needed.
        /// </summary>
        private InvoiceProductInfo ParseRollInvoiceProducts(string[] data)
        {
            var result = new InvoiceProductInfo
            {
                Name = data[0],
                SpecModel = data[1],
            };
            decimal.TryParse(data[1], out decimal qty);
            result.Qty = qty;
            result.Amount = AmountFormat(data[3]);
            result.Price = AmountFormat(data[2]);
            result.TaxRate = GetRate(data[6]);
            result.TaxPrice = AmountFormat(data[7]);
            return result;
        }

        /// <summary>
        /// Treats any value above 0.4 as a percentage: "13" becomes 0.13, while "0.06" stays 0.06.
        /// Text that does not parse, such as "13%", gives 0.
        /// </summary>
        private decimal GetRate(string rate)
        {
            decimal.TryParse(rate, out decimal result);
            if (result > 0.4M)
            {
                return result / 100;
            }
            return result;
        }

        /// <summary>
        /// Holds string constants for the vendor result codes, compared against
        /// VatQueryBase.ResCode by exact string match. Two helpers turn a code into a display
        /// message and into an InvoiceValidateCode.
        /// </summary>
        public class VatQueryResCode
        {
            /// <summary>
            /// 无可用资源
            /// </summary>
            public const string NoClient = "000";
            /// <summary>
            /// 查验失败
            /// </summary>
            public const string ClientTimeout = "0000";
            /// <summary>
            /// 成功——查验成功
            /// </summary>
            public const string Success = "001";
            /// <summary>
            /// 超过该张发票当日查验次数
            /// </summary>
            public const string OutLimit = "002";
            /// <summary>
            /// 请求次数过于频繁
            /// </summary>
            public const string TooOften = "003";
            /// <summary>
            /// 服务器错误
            /// </summary>
            public const string ServerError = "004";
            /// <summary>
            ///  请求不合法
            /// </summary>
            public const string RequestIllegalityError = "005";
            /// <summary>
            /// 参数填写错误
            /// </summary>
            public const string ParameterError = "006";
            /// <summary>
            /// 验证码获取失败
            /// </summary>
            public const string VerificationCodeFailure = "007";
            /// <summary>
            ///  验证码填写错误
            /// </summary>
            public const string VerificationCodeError = "008";
            /// <summary>
            /// 未查到此发票
            /// </summary>
            public const string NoPassInvoice = "009";
            /// <summary>
            /// 验证码校验次数超过限制
            /// </summary>
            public const string TooOften10 = "010";
            public const string TooOften10_ = "010_";
            /// <summary>
            /// 请求接口微服务调用异常
            /// </summary>
            public const string ServerError15 = "015";
            /// <summary>
            /// 子流程是验证码，且过于频繁
            /// </summary>
            public const string TooOften16 = "016";
            /// <summary>
            /// 验证码次数过于频繁
            /// </summary>
            public const string TooOften20 = "020";
            /// <summary>
            /// 验证码次数过于频繁
            /// </summary>
            public const string TooOften24 = "024";
            /// <summary>
            /// 必填参数为空
            /// </summary>
            public const string ParameterEmptyError = "888";


            public const string TodayInvoice = "rqerr";
            /// <summary>
            /// 查询超时
            /// </summary>
            public const string Timeout = "1003";

            /// <summary>
            /// Codes not listed fall to the default, which embeds the code itself; for example,
            /// "004" gives "未知状态码:004".
            /// </summary>
            public static string GetResCodeMessage(string code)
            {
                switch (code)
                {
                    case Success:
                        return "查验成功";
                    case OutLimit:
                        return "超过该张发票当日查验次数(请于次日再次查验)";
                    case TooOften:
                        return "请求次数过于频繁，请1分钟后再试！";
                    case ParameterError:
                        return "填写参数有误";
                    case VerificationCodeError:
                        return "验证码不正确";
                    case NoPassInvoice:
                        return "查无此票";
                    case ParameterEmptyError:
                        return "必填参数为空";
                    case NoClient:
                        return "无可用资源";
                    case Timeout:
                        return "查询超时";
                    case ClientTimeout:
                        return "查验失败";
                    default:
                        return $"未知状态码:{code}";
                }
            }

            /// <summary>
            /// Many codes collapse to Unknown, so server errors, rate limits and verification-code
            /// failures cannot be told apart by ValidateCode alone; QueryInvoice keeps the raw code
            /// in ResCode for that. "006" is the only code that yields IncorrectCheckCode, which
            /// QueryInvoice tests for the all-electronic categories.
            /// </summary>
            public static InvoiceValidateCode GetErrorCode(string code)
            {
                switch (code)
                {
                    case Success:
                        return InvoiceValidateCode.Success;
                    case OutLimit:
                        return InvoiceValidateCode.OutLimitOfToday;
                    case ParameterError:
                        return InvoiceValidateCode.IncorrectCheckCode;
                    case TodayInvoice:
                        return InvoiceValidateCode.TodayInvoice;
                    //服务器错误，请求不合法（请求类型不合法）
                    case ServerError:
                    case ServerError15:
                    case RequestIllegalityError:
                        return InvoiceValidateCode.Unknown;
                    //请求过于频繁
                    case TooOften16:
                    case TooOften:
                    case TooOften10:
                    case TooOften20:
                    case TooOften10_:
                        return InvoiceValidateCode.Unknown;
                    //没获取到验证码，验证码错误
                    case VerificationCodeFailure:
                    case VerificationCodeError:
                        return InvoiceValidateCode.Unknown;
                    //未查到此发票
                    case NoPassInvoice:
                        return InvoiceValidateCode.InvoiceNotFound;
                    case ParameterEmptyError:
                        return InvoiceValidateCode.DeceptiveInformation;
                    default:
                        return InvoiceValidateCode.Unknown;
                }
            }
        }
    }
}
