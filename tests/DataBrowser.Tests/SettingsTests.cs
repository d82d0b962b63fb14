using DataBrowser.Config;

namespace DataBrowser.Tests;

public class SettingsTests
{
    [Fact]
    public void FatalFollowsTheConfiguration()
    {
        Assert.True(Log.IsFatalEnabled);
    }

    [Fact]
    public async Task AllowedDomainsCoverTheirSubdomains()
    {
        var config = ClientConfig.Instance;
        // An empty AllowedDomains list allows every domain.
        Assert.True(config.IsAllowedDomain("http://any.test/"));
        config.AllowedDomains.Add("example.com");
        try
        {
            Assert.True(config.IsAllowedDomain("https://example.com/a"));
            // Matching ignores case and covers subdomains, but not a host that merely ends with
            // the same letters.
            Assert.True(config.IsAllowedDomain("https://www.Example.com/a"));
            Assert.False(config.IsAllowedDomain("https://badexample.com/"));
            Assert.False(config.IsAllowedDomain(""));
            var engine = new DataBrowser.Flow.HostedEngine(null);
            // With a non-empty list, these engine entry points throw Exception.
            await Assert.ThrowsAsync<Exception>(() => engine.StartLocalTaskForSignalR("{}"));
            Assert.Throws<Exception>(() => engine.LoginBrowser("http://127.0.0.1:1/hub", "t", "e", 1));
        }
        finally
        {
            // Cleared in finally because ClientConfig is a shared singleton.
            config.AllowedDomains.Clear();
        }
    }
}
