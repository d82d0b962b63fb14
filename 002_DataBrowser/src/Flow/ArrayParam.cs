using DataBrowser.Thread;
using DataCommon.NetCore;
using DataCommon.NetCore.Utils;
using DataCommon.WPF;
using DataCommon.WPF.Tasks;
using DataCommon.WPF.Tasks.Models;
using DbHelper;
using iDRCDLL.Models.QP;
using InvoiceVerify.Models;
using System.Collections.Generic;
using System.Dynamic;
using System.Web;
using static iDRCDLL.Models.QP.InvokeResult;

#pragma warning disable CS8625, CS8600, CS8618, CS8602, CS8604, CS1998, CS8619, CS8629, CS8603

namespace DataBrowser.Flow
{
    /// <summary>
    /// 存放数据的数组格式
    /// </summary>
    public class ArrayParam : Dictionary<string, string>
    { }
}
