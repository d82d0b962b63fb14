using DataBrowser.Thread;
using InvoiceVerify.Models;
using System.Collections.Generic;
using System.Dynamic;
using System.Web;

#pragma warning disable CS8625, CS8600, CS8618, CS8602, CS8604, CS1998, CS8619, CS8629, CS8603

namespace DataBrowser.Flow
{
    /// <summary>
    /// 存放数据的数组格式
    /// </summary>
    public class ArrayParam : Dictionary<string, string>
    { }
}
