using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DataBrowser.Config;
using DataBrowser.Data;
using DataBrowser.Flow;
using DataCommon;
using DataServer;
using Microsoft.Extensions.DependencyInjection;

namespace DataBrowser.Tests;

public class ServerLinkTests
{
    static string Json(params NetCookie[] cookies) => JsonSerializer.Serialize(cookies);

    static NetCookie Cookie(string name, string value) => new NetCookie() { Name = name, Value = value, Domain = "127.0.0.1", Path = "/" };

    static CookieCollection Cookies(string userName) => HttpManager.GetCookieContainer(userName).GetCookies(new Uri("http://127.0.0.1/"));

    /// <summary>
    /// The cookies are stored on the server before Login so it has something to push. The wait
    /// covers the push arriving after the connection.
    /// </summary>
    static async Task<ServerState> Login(Microsoft.AspNetCore.Builder.WebApplication server, params string[] users)
    {
        var state = server.Services.GetRequiredService<ServerState>();
        foreach (var user in users)
        {
            state.Cookies[user] = Json(Cookie("s", "1"));
        }
        // Uploads from the client go to this server.
        ClientConfig.Instance.CommonConfig.SubmitUrl = server.Url();
        await SignalRManager.Instance.Login(server.Url() + "/hub", "tax", "e1", 2);
        Assert.True(SignalRManager.Instance.IsConnected());
        foreach (var user in users)
        {
            await TestEnv.WaitFor(() => SignalRManager.Instance.IsCookieReceived(user));
        }
        return state;
    }

    [Fact]
    public async Task ServerPushesCookiesAndStartsFlows()
    {
        await using var server = await TestEnv.StartServer();
        await Login(server, "bob");
        Assert.Equal("1", Cookies("bob")["s"]?.Value);

        // An update from another client replaces bob's cookies outright: t arrives and s is gone.
        await DataManager.PostJson<BaseResponse>(server.Url() + "/Device/UpdateAndPushCookie",
            new UpdateCookieRequest() { ClientId = "other", UserName = "bob", Cookie = Json(Cookie("t", "2")) });
        await TestEnv.WaitFor(() => Cookies("bob")["t"] != null);
        Assert.Null(Cookies("bob")["s"]);

        TestEnv.LoadDefinitions("""<Definition Id="echo"><Steps><CrawlResult Input="echo {x}" /></Steps></Definition>""");
        using var client = new HttpClient();
        // With StandAlone and this client's id, the flow's result comes back as the response body.
        var response = await client.PostAsJsonAsync($"{server.Url()}/Device/StartLocalTask/{ClientConfig.Instance.ClientId}",
            new StartLocalTaskRequest() { DefinitionId = "echo", Parameters = { ["x"] = "1" }, StandAlone = true });
        Assert.Equal("echo 1", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CompareCookiesUploadsOnlyRealChangesOfReceivedUsers()
    {
        await using var server = await TestEnv.StartServer();
        var state = await Login(server, "carl");
        // The configuration is replaced so that tracker is an ignored cookie name.
        AppConfig.Instance.Clear();
        AppConfig.Instance.Load("site.xml", "<Config><IgnoreCookies>tracker</IgnoreCookies></Config>");
        var clientId = ClientConfig.Instance.ClientId;
        var sent = state.Cookies["carl"];
        var container = HttpManager.GetCookieContainer("carl");

        var old = container.GetAllCookies();
        container.Add(new Cookie("tracker", "1", "/", "127.0.0.1"));
        // A change to an ignored cookie alone uploads nothing.
        await CookieManager.Instance.CompareCookies(old, "carl", clientId, true);
        Assert.Equal(sent, state.Cookies["carl"]);

        old = container.GetAllCookies();
        container.Add(new Cookie("n", "1", "/", "127.0.0.1"));
        // With false even a real change is not uploaded. With true, n reaches the server.
        await CookieManager.Instance.CompareCookies(old, "carl", clientId, false);
        Assert.Equal(sent, state.Cookies["carl"]);
        await CookieManager.Instance.CompareCookies(old, "carl", clientId, true);
        Assert.Contains("\"Name\":\"n\"", state.Cookies["carl"]);

        // Users the server never sent cookies for, and the default store, are never uploaded.
        foreach (var user in new[] { "dora", EnvManager.DefaultStoreName })
        {
            old = HttpManager.GetCookieContainer(user).GetAllCookies();
            HttpManager.GetCookieContainer(user).Add(new Cookie("n", "1", "/", "127.0.0.1"));
            await CookieManager.Instance.CompareCookies(old, user, clientId, true);
            Assert.False(state.Cookies.ContainsKey(user));
        }
    }

    /// <summary>
    /// DocumentSetCookie also copies into the profile's webviews, a WPF path that is checked by
    /// reading; here the parsed cookies go to the shared store as it adds them.
    /// </summary>
    [Fact]
    public async Task DocumentCookieHidesHttpOnlyCookies()
    {
        var url = new Uri("http://shop.test/cart/view");
        var container = HttpManager.GetCookieContainer("erin");
        container.Add(DataCommon.CookieParser.Parse(url, "a=1; path=/"));
        container.Add(DataCommon.CookieParser.Parse(url, "h=2; path=/; HttpOnly"));

        // The document view leaves out HttpOnly cookies, while GetCookie returns both.
        Assert.Equal("a=1", CookieManager.Instance.DocumentGetCookie("erin", url));
        var cookies = await CookieManager.Instance.GetCookie("erin", url.ToString());
        Assert.Equal(new[] { "a", "h" }, cookies.Select(c => c.Name).Order());
    }
}
