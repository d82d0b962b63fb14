using DataBrowser.Hardware.Ukey;

namespace DataBrowser.Tests;

public class UkeyTests
{
    [Fact]
    public async Task StatusComesFromThePluggedKeys()
    {
        var file = Path.Combine(TestEnv.OutDir, "Ukeys.json");
        // Keys are read from Ukeys.json next to the test binary. The file is deleted afterwards so
        // other tests see no keys.
        File.WriteAllText(file, """[{"Province":"gd","UserId":"u1","DeviceId":"dev-1"}]""");
        try
        {
            Assert.Equal(UKeyStatus.Present, await StatusManager.Instance.CheckUKey("gd", "u1"));
            Assert.Equal("dev-1", await StatusManager.Instance.GetUKeyId("gd", "u1"));
            // A wrong province gives NotFound, and an unknown user gives an empty id.
            Assert.Equal(UKeyStatus.NotFound, await StatusManager.Instance.CheckUKey("bj", "u1"));
            Assert.Equal(string.Empty, await StatusManager.Instance.GetUKeyId("gd", "u2"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task CheckLoginRunsTheCheckLoginDefinition()
    {
        // CheckLogin runs the definition with that id, passing province and userName. Without it
        // the result is empty.
        TestEnv.LoadDefinitions("""<Definition Id="CheckLogin"><Steps><CrawlResult Input="{province}:{userName}" /></Steps></Definition>""");
        Assert.Equal("gd:alice", await StatusManager.Instance.CheckLogin("gd", "alice"));

        Config.AppConfig.Instance.Clear();
        Assert.Equal(string.Empty, await StatusManager.Instance.CheckLogin("gd", "alice"));
    }
}
