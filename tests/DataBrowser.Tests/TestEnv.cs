using System.Runtime.CompilerServices;
using DataBrowser.Config;
using DataBrowser.Data;
using DataCommon;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace DataBrowser.Tests;

/// <summary>
/// The singletons are shared state: each test sets the settings it needs.
/// </summary>
static class TestEnv
{
    public static string OutDir => Path.GetDirectoryName(Environment.ProcessPath);

    [ModuleInitializer]
    internal static void Init()
    {
        ClientConfig.Instance.CommonConfig.CacheDir = Directory.CreateTempSubdirectory("databrowser").FullName;
        ClientConfig.Instance.AllowedDomains.Clear();
    }

    /// <summary>
    /// The data server stand-in on a free port of 127.0.0.1.
    /// </summary>
    public static async Task<WebApplication> StartServer(string configSource = "", string seed = "")
    {
        var app = DataServer.DataServerApp.Build("http://127.0.0.1:0", configSource, seed);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// A small HTTP server for the flows' requests.
    /// </summary>
    public static async Task<WebApplication> StartWeb(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }

    public static string Url(this WebApplication app) => app.Urls.First();

    /// <summary>
    /// Replaces the loaded configuration with the given definitions.
    /// </summary>
    public static void LoadDefinitions(params string[] xmls)
    {
        AppConfig.Instance.Clear();
        foreach (var xml in xmls)
        {
            AppConfig.Instance.Load(Path.Combine(OutDir, "test.xml"), xml);
        }
    }

    public static Task<string> Run(string definitionId, Dictionary<string, string> parameters = null, string storeName = null)
    {
        return SignalRManager.Instance.StartLocalTaskForSignalR(new StartLocalTaskRequest()
        {
            DefinitionId = definitionId,
            Parameters = parameters ?? new Dictionary<string, string>(),
            StoreName = storeName,
        });
    }

    public static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }
}
