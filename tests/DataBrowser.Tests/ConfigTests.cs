using System.Net;
using System.Net.Sockets;
using DataBrowser.Config;
using DataBrowser.Data;
using DataBrowser.Flow.Steps;

namespace DataBrowser.Tests;

public class ConfigTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    static void AssertPackageLoaded()
    {
        var definition = Assert.Single(AppConfig.Instance.Definitions);
        Assert.Equal("script", definition.Id);
        var js = Assert.IsType<Js>(Assert.Single(definition.Steps));
        Assert.Equal("\"from \" + \"package\"", js.Expression.Trim());
        var config = Assert.Single(AppConfig.Instance.Configs);
        Assert.Equal(new[] { "tracker", "visit" }, config.IgnoreCookies);
        Assert.True(CacheManager.Instance.NeedRecord("http://cached.test/page"));
    }

    static async Task GetConfigFrom(string submitUrl)
    {
        ClientConfig.Instance.CommonConfig.UseServerConfig = true;
        ClientConfig.Instance.CommonConfig.SubmitUrl = submitUrl;
        await ConfigManager.Instance.GetConfig();
    }

    [Fact]
    public async Task GetConfigLoadsTheServersFolderPackage()
    {
        await using var server = await TestEnv.StartServer(Data("Package"));
        await GetConfigFrom(server.Url());

        AssertPackageLoaded();
        // Keys are package-relative paths with forward slashes.
        Assert.Contains("flows/run.js", ConfigManager.Configs.Keys);
    }

    [Fact]
    public async Task GetConfigOpensAPasswordPackage()
    {
        await using var server = await TestEnv.StartServer(Data("Secure.zip"), "test-seed");
        await GetConfigFrom(server.Url());

        AssertPackageLoaded();

        // This server hands out the same package with a seed that does not open it. The test
        // expects the package from the first load to stay in AppConfig.
        await using var wrongSeed = await TestEnv.StartServer(Data("Secure.zip"), "other-seed");
        await GetConfigFrom(wrongSeed.Url());

        AssertPackageLoaded();
    }

    [Fact]
    public async Task GetConfigWithoutServerLoadsNothing()
    {
        // AppConfig is shared with the other tests, so it is cleared first. Otherwise an earlier
        // load would hide a failure.
        AppConfig.Instance.Clear();
        // Binding to port 0 and stopping at once yields a port with nothing listening, so the
        // request fails to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await GetConfigFrom($"http://127.0.0.1:{port}");

        Assert.Empty(AppConfig.Instance.Definitions);
    }

    [Fact]
    public void LocalConfigLoadsTheConfigsFolder()
    {
        var folder = Path.Combine(TestEnv.OutDir, "Configs");
        foreach (var file in Directory.GetFiles(Data("Package"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(Data("Package"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
        ClientConfig.Instance.CommonConfig.UseServerConfig = false;
        try
        {
            ConfigManager.Instance.LoadLocalConfig();
        }
        finally
        {
            // Restored in finally because the other tests assume server configuration is on.
            ClientConfig.Instance.CommonConfig.UseServerConfig = true;
            Directory.Delete(folder, true);
        }

        // This runs after the folder is deleted, so the load must already have read everything
        // into memory.
        AssertPackageLoaded();
    }
}
