using DataBrowser.Data;
using DataBrowser.Invoice;
using InvoiceVerify.Models;
using Newtonsoft.Json;

namespace DataBrowser.Tests;

public class InvoiceTests
{
    /// <summary>
    /// A check reply of the service: key1 the result code, key2 the fields split by "≡", key3 the
    /// line items.
    /// </summary>
    static string Reply(string code, string remark, string items = "Pen█A4█box█2█50█100█13%█13")
    {
        // Eighteen fields, with only those the handler reads filled in: date, seller, buyer,
        // total, and the remark at 17 that sets the invoice status.
        var fields = new string[18];
        Array.Fill(fields, string.Empty);
        fields[1] = "20230105";
        fields[2] = "Seller Co";
        fields[6] = "Buyer Co";
        fields[16] = "113.00";
        fields[17] = remark;
        return JsonConvert.SerializeObject(new Dictionary<string, string>()
        {
            ["key1"] = code,
            ["key2"] = string.Join("≡", fields),
            ["key3"] = items,
            ["key4"] = "checked",
        });
    }

    [Fact]
    public async Task QueryInvoiceParsesASuccessfulReply()
    {
        // Only the last six characters of the check code go into the request.
        var result = await new InvoiceHandler().QueryInvoice("044001", "123", "20230105", "04", 113m, "12345678901234567890", Reply("001", "0"));

        Assert.True(result.IsSuccess);
        // A successful reply reports ResCode 1000, not the service's 001.
        Assert.Equal("1000", result.ResCode);
        Assert.Equal(InvoiceValidateCode.Success, result.ValidateCode);
        Assert.Equal(InvoiceSelfStatus.Success, result.Invoice.InvoiceStatus);
        Assert.Equal("Seller Co", result.Invoice.InvoiceCompany);
        Assert.Equal(113m, result.Invoice.TotalPrice);
        // InvoiceComment comes from key4.
        Assert.Equal("checked", result.Invoice.InvoiceComment);
        var product = Assert.Single(result.Invoice.InvoiceProducts);
        Assert.Equal("Pen", product.Name);
        Assert.Equal(100m, product.Amount);
        Assert.Equal("Pen", result.Invoice.BuyContent);
        Assert.Contains("\"f_checkCode\":\"567890\"", result.Request);

        var eInvoice = await new InvoiceHandler().QueryInvoice("", "123", "20230105", "10", 113m, "", Reply("001", "0", "Pen≡A4≡box≡2≡50≡100≡13≡13▄Ink≡≡≡1≡5≡5≡6≡0.3"));
        // Electronic items use ≡ between fields and ▄ between items. Tax rate 13 reads as 0.13 and
        // 6 as 0.06; empty spec and unit fields still parse.
        Assert.Equal(new[] { (2m, 0.13m), (1m, 0.06m) }, eInvoice.Invoice.InvoiceProducts.Select(p => (p.Qty, p.TaxRate)));
    }

    [Fact]
    public async Task QueryInvoiceReportsFailures()
    {
        var handler = new InvoiceHandler();

        var notFound = await handler.QueryInvoice("044001", "123", "20230105", "04", 113m, "", Reply("009", "0"));
        // Code 009 is passed through with its message, unlike success, which becomes 1000.
        Assert.Equal("009", notFound.ResCode);
        Assert.Equal("查无此票", notFound.ResMsg);
        Assert.Equal(InvoiceValidateCode.InvoiceNotFound, notFound.ValidateCode);

        var usable = await handler.QueryInvoice("", "123", "20230105", "04", 113m, "", Reply("001", "1"));
        // Remark 1 still passes the check. Remark 2 fails IsSuccess and marks the invoice invalid.
        Assert.Equal(InvoiceValidateCode.Success, usable.ValidateCode);

        var voided = await handler.QueryInvoice("", "123", "20230105", "04", 113m, "", Reply("001", "2"));
        Assert.False(voided.IsSuccess);
        Assert.Equal(InvoiceSelfStatus.InvalidInvoice, voided.Invoice.InvoiceStatus);

        var broken = await handler.QueryInvoice("", "123", "20230105", "04", 113m, "", "not json");
        Assert.False(broken.IsSuccess);
        // A reply that is not JSON gives 1001 and QueryException instead of an exception.
        Assert.Equal("1001", broken.ResCode);
        Assert.Equal(InvoiceValidateCode.QueryException, broken.ValidateCode);
    }

    [Fact]
    public async Task ParseInvoiceAnswersThePage()
    {
        var engine = new DataBrowser.Flow.HostedEngine(null);

        // ParseInvoice takes the total as text and answers with the result as JSON.
        var found = JsonConvert.DeserializeObject<InvoiceQueryResult>(await engine.ParseInvoice("044001", "123", "20230105", "04", "113", "", Reply("001", "0")));
        Assert.True(found.IsSuccess);
        Assert.Equal("Seller Co", found.Invoice.InvoiceCompany);

        var missing = JsonConvert.DeserializeObject<InvoiceQueryResult>(await engine.ParseInvoice("044001", "123", "20230105", "04", "113", "", Reply("009", "0")));
        Assert.False(missing.IsSuccess);
        Assert.Equal(InvoiceValidateCode.InvoiceNotFound, missing.ValidateCode);
    }

    [Fact]
    public void ProvinceCarCodeLookups()
    {
        // Area code 44 maps to gd. An unknown province code gives null.
        Assert.Equal("粤", ProvinceCarCode.GetNameByAreaCode("44"));
        Assert.Equal("gd", ProvinceCarCode.GetProvinceByAreaCode("44"));
        Assert.Equal("京", ProvinceCarCode.GetNameByProvince("bj"));
        Assert.Null(ProvinceCarCode.GetNameByProvince("xx"));
    }
}
