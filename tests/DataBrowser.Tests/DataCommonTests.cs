using DataCommon;
using InvoiceVerify.Models;

namespace DataBrowser.Tests;

public class DataCommonTests
{
    [Fact]
    public void InvoiceCategoryRules()
    {
        Assert.True(InvoiceCategory.IsMustTotalPrice("01"));
        // Category 01 must carry a total price, so zero fails, while 04 accepts zero.
        Assert.False(InvoiceCategory.ValidateTotalPrice("01", 0));
        Assert.True(InvoiceCategory.ValidateTotalPrice("04", 0));
        Assert.True(InvoiceCategory.IsMustCheckCode("04"));
        // Category 10 needs a check code, so an empty one fails; 01 needs none, so even null
        // passes.
        Assert.False(InvoiceCategory.ValidateCheckCode("10", ""));
        Assert.True(InvoiceCategory.ValidateCheckCode("01", null));
        Assert.Equal("增值税专用发票", InvoiceCategory.GetInvoiceCategoryByKey("01"));
        // Unknown keys fall back to the catch-all name, but GetInvoiceCategoryType gives an empty
        // string for them.
        Assert.Equal("其他发票", InvoiceCategory.GetInvoiceCategoryByKey("777"));
        Assert.True(InvoiceCategory.IsElectronic("10"));
        Assert.True(InvoiceCategory.IsElectronic("32"));
        Assert.Equal(InvoiceCategory.ElectronicCategoryType, InvoiceCategory.GetInvoiceCategoryType("31"));
        Assert.False(InvoiceCategory.IsElectronic("04"));
        Assert.Equal(string.Empty, InvoiceCategory.GetInvoiceCategoryType("777"));
    }

    [Fact]
    public void ResCodeDescriptionsComeFromAttributes()
    {
        Assert.Equal("调用成功", ResCode.GetDescription(1000));
        Assert.Equal("账号注销中", ResCode.GetDescription(3009));
        // 1001 gives an empty description, just as a code with no entry at all does.
        Assert.Equal(string.Empty, ResCode.GetDescription(1001));
        Assert.Equal(string.Empty, ResCode.GetDescription(4242));
    }

    [Fact]
    public void ConfigPasswordIsFixedPerSeed()
    {
        var password = ConfigEncrypt.GetPassword("seed-1");
        // The same seed always gives the same 32-digit lower-case hex password, and another seed
        // gives a different one.
        Assert.Matches("^[0-9a-f]{32}$", password);
        Assert.Equal(password, ConfigEncrypt.GetPassword("seed-1"));
        Assert.NotEqual(password, ConfigEncrypt.GetPassword("seed-2"));
    }

    [Fact]
    public void CookieParserReadsAttributes()
    {
        var cookie = CookieParser.Parse(new Uri("http://www.example.com/a/b/c?x=1"), "sid=42; Domain=example.com; Secure; HttpOnly");
        Assert.Equal("sid", cookie.Name);
        Assert.Equal("42", cookie.Value);
        // A Domain attribute gains a leading dot. With no Path attribute the path is the request
        // path up to its last slash: /a/b for /a/b/c.
        Assert.Equal(".example.com", cookie.Domain);
        Assert.Equal("/a/b", cookie.Path);
        Assert.True(cookie.Secure);
        Assert.True(cookie.HttpOnly);

        var before = DateTime.Now;
        // Here expires counts seconds from now. The range allows ten seconds either way.
        cookie = CookieParser.Parse(new Uri("http://example.com/"), "a=1; expires=3600");
        Assert.InRange(cookie.Expires, before.AddSeconds(3590), before.AddSeconds(3610));

        // A leading attribute without an equals sign yields an empty name.
        Assert.Equal(string.Empty, CookieParser.Parse(new Uri("http://example.com/"), "Secure; a=1").Name);
    }
}
