using System.Text;
using System.Text.RegularExpressions;
using DataBrowser.Data;
using DataBrowser.Flow;

namespace DataBrowser.Tests;

public class CacheTests
{
    static WebRequest Request(string url, string method = "GET") => new WebRequest() { Uri = url, Method = method, Headers = new() };

    static WebResponse Response(int status, string header, string value) => new WebResponse()
    {
        StatusCode = status,
        Content = Encoding.UTF8.GetBytes("body"),
        Headers = new() { new("Content-Type", "text/plain"), new(header, value) },
    };

    [Fact]
    public async Task KeepsFilteredGetResponsesUntilTheyExpire()
    {
        var cache = CacheManager.Instance;
        // CacheManager.Instance is shared across tests, so each test adds the filter it needs
        // instead of counting on another test having done it.
        cache.AddFilter(new Regex(@"^http://cache\.test/"));

        cache.SaveCache(Request("http://cache.test/a.js"), Response(200, "Cache-Control", "public, max-age=60"));
        Assert.True(cache.HaveLocalCache("http://cache.test/a.js"));
        Assert.Equal("body", Encoding.UTF8.GetString(cache.LoadCache("http://cache.test/a.js").Content));
        // A later response for the same URL replaces the stored one. With max-age=0, nothing is
        // left to load.
        cache.SaveCache(Request("http://cache.test/a.js"), Response(200, "Cache-Control", "max-age=0"));
        Assert.False(cache.HaveLocalCache("http://cache.test/a.js"));
        Assert.Null(cache.LoadCache("http://cache.test/a.js"));

        // The "R" format gives the RFC 1123 date form that Expires headers use.
        cache.SaveCache(Request("http://cache.test/b.css"), Response(200, "Expires", DateTime.UtcNow.AddHours(1).ToString("R")));
        Assert.True(cache.HaveLocalCache("http://cache.test/b.css"));

        cache.SaveCache(Request("http://cache.test/c.css"), Response(200, "Cache-Control", "max-age=1"));
        Assert.True(cache.HaveLocalCache("http://cache.test/c.css"));
        // 1200 ms is just past max-age=1, leaving a 200 ms margin before the entry must be stale.
        await Task.Delay(1200);
        Assert.False(cache.HaveLocalCache("http://cache.test/c.css"));
    }

    [Fact]
    public void KeepsNoOtherResponses()
    {
        var cache = CacheManager.Instance;
        cache.AddFilter(new Regex(@"^http://cache\.test/"));

        cache.SaveCache(Request("http://cache.test/post", "POST"), Response(200, "Cache-Control", "max-age=60"));
        cache.SaveCache(Request("http://cache.test/missing"), Response(404, "Cache-Control", "max-age=60"));
        // This URL's host falls outside the filter, so the response must not be stored even though
        // it is a cacheable GET 200.
        cache.SaveCache(Request("http://other.test/a.js"), Response(200, "Cache-Control", "max-age=60"));

        Assert.False(cache.HaveLocalCache("http://cache.test/post"));
        Assert.False(cache.HaveLocalCache("http://cache.test/missing"));
        Assert.False(cache.HaveLocalCache("http://other.test/a.js"));
    }
}
