using System.Diagnostics;
using System.Net;
using DataBrowser.Data;
using DataCommon;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DataBrowser.Tests;

/// <summary>
/// Flows run without a window, as the server starts them.
/// </summary>
public class FlowTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this count starts at zero in every test. The
    /// loop test depends on that.
    /// </summary>
    int m_Count;

    /// <summary>
    /// Each endpoint serves one test: a redirect, a header and body echo, a three-byte file, an
    /// upload answered with 201, a counter, and a cookie echo that also sets b=2.
    /// </summary>
    Task<WebApplication> StartSite() => TestEnv.StartWeb(app =>
    {
        app.MapGet("/redirect", () => Results.Redirect("/final"));
        app.MapGet("/final", () => "hello");
        app.MapPost("/echo", async (HttpContext c) =>
        {
            c.Response.Headers["X-Reply"] = "yes";
            return $"{c.Request.Headers["X-Test"]}:{await new StreamReader(c.Request.Body).ReadToEndAsync()}";
        });
        app.MapGet("/file", () => Results.Bytes(new byte[] { 1, 2, 3 }));
        app.MapPut("/upload", () => Results.StatusCode(201));
        app.MapGet("/count", () => Interlocked.Increment(ref m_Count).ToString());
        app.MapGet("/cookie", (HttpContext c) =>
        {
            c.Response.Cookies.Append("b", "2");
            return c.Request.Headers.Cookie.ToString();
        });
    });

    [Fact]
    public async Task DownloadFollowsRedirectsAndPosts()
    {
        await using var site = await StartSite();
        TestEnv.LoadDefinitions("""
            <Definition Id="download">
              <Steps>
                <Download Output="page"><Url>{base}/redirect</Url><UrlName>finalUrl</UrlName></Download>
                <Download Output="posted">
                  <Url>{base}/echo</Url><Method>POST</Method><Data>name={name}</Data>
                  <Headers><Parameter Name="X-Test">abc</Parameter></Headers>
                  <HeaderName>replyHeaders</HeaderName>
                </Download>
                <CrawlResult Input="{page}|{finalUrl}|{posted}|{replyHeaders}" />
              </Steps>
            </Definition>
            """);

        var result = await TestEnv.Run("download", new() { ["base"] = site.Url(), ["name"] = "bob" });

        // finalUrl holds the URL after the redirect. posted is the X-Test header, a colon, then
        // the body with {name} filled in.
        Assert.StartsWith($"hello|{site.Url()}/final|abc:name=bob|", result);
        Assert.Contains("X-Reply: yes", result);
    }

    [Fact]
    public async Task FileStepsSaveAndUpload()
    {
        await using var site = await StartSite();
        TestEnv.LoadDefinitions("""
            <Definition Id="files">
              <Steps>
                <FileDownloader Output="b64"><Url>{base}/file</Url><FileName>{name}.bin</FileName></FileDownloader>
                <FileDownloadAndUpload Output="up"><Url>{base}/file</Url><UploadUrl>{base}/upload</UploadUrl></FileDownloadAndUpload>
                <FileDownloadAndUpload Output="small" MinFileSize="10"><Url>{base}/file</Url><UploadUrl>{base}/upload</UploadUrl></FileDownloadAndUpload>
                <FileDownloadAndUpload Output="none"><Url>{base}/file</Url></FileDownloadAndUpload>
                <CrawlResult Input="{b64},{up},{small},{none}" />
              </Steps>
            </Definition>
            """);

        var result = await TestEnv.Run("files", new() { ["base"] = site.Url(), ["name"] = "report" });

        // AQID is the base64 of the bytes 1, 2, 3, and the upload reports status 201. A file under
        // MinFileSize gives -3, and a missing UploadUrl gives -2.
        Assert.Equal("AQID,201,-3,-2", result);
        // FileDownloader writes into Files under the app's base folder.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Files", "report.bin")));
    }

    [Fact]
    public async Task FailingStepStopsTheRunButNotTheEndSteps()
    {
        await using var site = await StartSite();
        TestEnv.LoadDefinitions("""
            <Definition Id="escape">
              <Steps>
                <FileDownloader><Url>{base}/file</Url><FileName>../x.bin</FileName></FileDownloader>
              </Steps>
              <EndSteps><CrawlResult Input="end" /></EndSteps>
            </Definition>
            """, """
            <Definition Id="progress">
              <Steps>
                <CrawlResult Input="before" />
                <Progress Begin="0" End="1" TotalWork="4" Finished="{done}" />
                <CrawlResult Input="after" />
              </Steps>
            </Definition>
            """);

        // A file name that climbs out of the folder fails the step. The run stops, but EndSteps
        // still set the result, and nothing lands in the parent folder.
        Assert.Equal("end", await TestEnv.Run("escape", new() { ["base"] = site.Url() }));
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "x.bin")));
        // Finished must parse as a number. With 2 the flow goes on; with "two" the step fails and
        // the result stays "before".
        Assert.Equal("after", await TestEnv.Run("progress", new() { ["done"] = "2" }));
        Assert.Equal("before", await TestEnv.Run("progress", new() { ["done"] = "two" }));
    }

    [Fact]
    public async Task ConditionLoopsUntilMaxLoopCountOrBreak()
    {
        await using var site = await StartSite();
        TestEnv.LoadDefinitions("""
            <Definition Id="loop">
              <Steps>
                <Condition Expression="true" MaxLoopCount="3">
                  <Steps><Download Output="n"><Url>{base}/count</Url></Download></Steps>
                </Condition>
                <Condition Expression="true">
                  <Steps><CrawlResult Input="looped {n}" /><Break /><CrawlResult Input="not reached" /></Steps>
                </Condition>
                <CrawlResult Input="after the loop" />
              </Steps>
            </Definition>
            """);

        // The first loop stops after exactly three downloads, so n is 3. Once Break runs, neither
        // later CrawlResult replaces the result.
        Assert.Equal("looped 3", await TestEnv.Run("loop", new() { ["base"] = site.Url() }));
    }

    [Fact]
    public async Task DelayAndPlaceholders()
    {
        TestEnv.LoadDefinitions("""
            <Definition Id="greet">
              <Consts><Parameter Name="greeting">hello</Parameter></Consts>
              <Steps>
                <Delay Seconds="0.3" />
                <CrawlResult Input="{greeting} { name } {unknown}" />
              </Steps>
            </Definition>
            """);

        var watch = Stopwatch.StartNew();
        var result = await TestEnv.Run("greet", new() { ["name"] = "bob" });

        // Spaces inside the braces are allowed, and an unknown name is left as written.
        Assert.Equal("hello bob {unknown}", result);
        // Delay accepts fractional seconds. The bound is 250 ms rather than 300 to leave slack.
        Assert.True(watch.ElapsedMilliseconds >= 250);
        // An unknown definition id gives an empty result.
        Assert.Equal(string.Empty, await TestEnv.Run("missing"));

        // Definitions[0] is greet, the only one loaded. The current step is set to a Wait before
        // Response is fed; the charset after the colon decodes the body.
        var task = Config.AppConfig.Instance.Definitions[0].Start("window", "store", new(), null);
        task.CurrentStep = new DataBrowser.Flow.Steps.Wait();
        await task.Response(null, new() { Headers = new() { new("X-A", "1") } }, new() { Content = "body"u8.ToArray() });
        Assert.Equal("body|1", task.HandleExpression("{ResponseBody:utf-8}|{RequestHeader:X-A}"));
    }

    [Fact]
    public async Task WaitEndsWhenTheFlowTimesOut()
    {
        TestEnv.LoadDefinitions("""
            <Definition Id="wait" TimeOut="200">
              <Steps><Wait /><Wait /><CrawlResult Input="done" /></Steps>
            </Definition>
            """);

        // TimeOut is in milliseconds. Once the 200 ms passes, both Waits end and the run still
        // reaches the last step. The ten-second cap keeps a hang from stalling the suite.
        Assert.Equal("done", await TestEnv.Run("wait").WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task GetResponseUsesTheUsersCookieStore()
    {
        await using var site = await StartSite();
        var container = HttpManager.GetCookieContainer("frank");
        // The request sends frank's cookies from this container, and the site's Set-Cookie for b
        // lands back in it.
        container.Add(new Cookie("a", "1", "/", "127.0.0.1"));

        var response = await HttpManager.GetResponse(new ClientRequest() { Url = site.Url() + "/cookie", UserName = "frank" }, true);

        Assert.Equal(200, response.StatusCode);
        Assert.Equal("a=1", System.Text.Encoding.UTF8.GetString(response.Content));
        Assert.Contains("text/plain; charset=utf-8", response.Headers["Content-Type"]);
        Assert.Equal("2", container.GetCookies(new Uri(site.Url()))["b"]?.Value);
    }

    [Fact]
    public void DebugDefinitionsLeaveTheirScripts()
    {
        // Only the Debug definition writes a script file, so two runs leave one file.
        TestEnv.LoadDefinitions("""<Definition Id="debug" Debug="true"><Steps /></Definition>""", """<Definition Id="quiet"><Steps /></Definition>""");
        var folder = Path.Combine(TestEnv.OutDir, "Scripts");
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }

        foreach (var definition in Config.AppConfig.Instance.Definitions)
        {
            var task = definition.Start("window", "store", new(), null);
            DataManager.Instance.SaveScripts(task, "http://page.test/", "title", $"run({definition.Id})");
        }

        var file = Assert.Single(Directory.GetFiles(folder));
        // The page URL and title come first as // lines, joined by CRLF.
        Assert.Equal("// http://page.test/\r\n// title\r\nrun(debug)", File.ReadAllText(file));
    }
}
