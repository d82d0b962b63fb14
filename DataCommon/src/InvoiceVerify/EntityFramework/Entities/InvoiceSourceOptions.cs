namespace InvoiceVerify.EntityFramework.Entities
{
    /// <summary>
    /// 发票来源
    /// </summary>
    public enum InvoiceSourceOptions
    {
    }
}
